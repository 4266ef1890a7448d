/*
 * Serves the OSSystemPerf datatype from PDH counters of the "System" category.
 * OnStart_OSSystemPerf opens one query, creates a counter for each PerfCounterIndex into
 * _counterMap, and takes a first sample. If some counters fail, it queries WMI once and only logs
 * those values; if all of them fail, it drops the query. CollectOSSystemPerf later refreshes the
 * shared query and reads each counter through ReadValue. ReadValue yields null for a counter that
 * is missing or unreadable, so one bad counter leaves only its own field empty.
 */
using Torritix.TechHub.Common.Utilities;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Exceptions;
using Google.Protobuf;
using Newtonsoft.Json;

namespace Torritix.TechHub.Plugins
{
    public partial class CpuCollector // OSSystemPerf
    {
        /// <summary>
        /// Null until start succeeds, and null again when no counter could be created;
        /// CollectOSSystemPerf treats null as the datatype being unavailable.
        /// </summary>
        private IPdhQuery? _osPerfQuery;
        /// <summary>
        /// Holds only the counters that were actually created; an index whose creation failed has
        /// no entry.
        /// </summary>
        private readonly Dictionary<PerfCounterIndex, IPdhCounter> _counterMap = new();
        /// <summary>
        /// Keys for _counterMap and for the counter names in OnStart_OSSystemPerf.
        /// </summary>
        enum PerfCounterIndex { ProcessorQueueLength = 0, Threads, Processes, SystemUpTime, FileReadBytesPerSec, FileReadOperationsPerSec, FileWriteBytesPerSec, FileWriteOperationsPerSec };

        private void OnStart_OSSystemPerf()
        {
            // 1. initialize PDH counters for the datatype
            var targetCategory = "System";
            // The "System" counters have a single instance, so no instance name is given.
            var targetInstance = string.Empty;
            Dictionary<PerfCounterIndex, string> perfCounters = new()// pay attention to the order of items
            {
                { PerfCounterIndex.ProcessorQueueLength, "Processor Queue Length"           },
                { PerfCounterIndex.Threads, "Threads"                                       },
                { PerfCounterIndex.Processes, "Processes"                                   },
                { PerfCounterIndex.SystemUpTime, "System Up Time"                           },
                { PerfCounterIndex.FileReadBytesPerSec, "File Read Bytes/sec"               },
                { PerfCounterIndex.FileReadOperationsPerSec, "File Read Operations/sec"     },
                { PerfCounterIndex.FileWriteBytesPerSec, "File Write Bytes/sec"             },
                { PerfCounterIndex.FileWriteOperationsPerSec, "File Write Operations/sec"   },
            };
            try
            {
                // ??= reuses a query left from an earlier start; if opening fails, nothing else in
                // this method runs.
                this._osPerfQuery ??= PdhQuery.OpenQuery();
            }
            catch (Exception ex)
            {
                this._log.Error(ex, "failed to create PHD query for datatype OSSystemPerf");
                return;
            }
            // Counts failed counter creations; the loop goes on after a failure so the other
            // counters can still be made.
            int failedCounter = 0;
            foreach (var (index, counterName) in perfCounters)
            {
                try
                {
                    this._counterMap[index] = this._osPerfQuery.CreateCounter(targetCategory, counterName, targetInstance);
                }
                catch (Exception ex)
                {
                    ++failedCounter;
                    this._log.Error($"failed to create PDH perf counter: {targetCategory}/{counterName}: {ex.Message}");
                }
            }
            // The WMI object is built only for the debug log below; its values are neither stored
            // nor returned.
            if (failedCounter > 0)
            {
                // as alternative, read OSSystemPerf from the WMI Windows Management Instrumentation
                try
                {
                    using var wmi = new SmarterWmiHelper2(@"root\cimv2", "Win32_PerfFormattedData_PerfOS_System").Get();// select only 1 instance
                    // Throws on an empty result so the catch below logs it like any other WMI
                    // failure.
                    var p = wmi.FirstOrDefault() ?? throw new Exception($"WMI Win32_PerfFormattedData_PerfOS_System returns 0 object");
                    var osPerf = new OSSystemPerf()
                    {
                        ProcessorQueueLength = p.GetValueOrDefault("ProcessorQueueLength", 0u),
                        Threads = p.GetValueOrDefault("Threads", 0u),
                        Processes = p.GetValueOrDefault("Processes", 0u),
                        SystemUpTimeInSeconds = p.GetValueOrDefault("SystemUpTime", 0ul),
                        FileReadBytesPerSec = p.GetValueOrDefault("FileReadBytesPerSec", 0ul),
                        FileReadOperationsPerSec = p.GetValueOrDefault("FileReadOperationsPerSec", 0u),
                        FileWriteBytesPerSec = p.GetValueOrDefault("FileWriteBytesPerSec", 0ul),
                        FileWriteOperationsPerSec = p.GetValueOrDefault("FileWriteOperationsPerSec", 0u),
                    };
                    this._log.Debug($"OSSystemPerf from WMI Win32_PerfFormattedData_PerfOS_System: {JsonConvert.SerializeObject(osPerf.ToExpandoObject())}");
                }
                catch (Exception ex)
                {
                    this._log.Error(ex, "failed to query Win32_PerfFormattedData_PerfOS_System from WMI");
                }
            }
            // the explicit getters can handle NO_DATA/ read exceptions and warn the pertinent info., so no need to read non-functional perf counters every elapsed timeout
            if (failedCounter == perfCounters.Count)
            {
                // With no working counter the query is closed and dropped, so CollectOSSystemPerf
                // reports the datatype as unavailable.
                this._osPerfQuery.Dispose();
                this._osPerfQuery = null;
                return;
            }
            // 2. read values once in case the first sample does not carry all counter values
            try
            {
                // The first sample is taken here so the first real collection already has an
                // earlier one; a failure is only logged and start-up goes on.
                this._osPerfQuery.CollectData();
            }
            catch (Exception ex)
            {
                this._log.Error("failed to collect the first samples for PDH perf counter: " + ex.Message);
            }
        }
        public static readonly ItemId OsPerfItemId = new ItemId("OSSystemPerf");
        /// <summary>
        /// impl. for datatype OSSystemPerf
        /// </summary>
        [CollectionMethod]
        private List<CollectionDatatypeItem<OSSystemPerf>> CollectOSSystemPerf(ItemId itemId, CancellationToken ct)
        {
            // Accepts the get-all id or the single id "OSSystemPerf"; any other specific id is
            // rejected.
            if (itemId.IsSpecific && itemId != OsPerfItemId)
            {
                throw new ArgumentOutOfRangeException(nameof(itemId), $"the item '{itemId}' does not exist");
            }
            if (this._osPerfQuery == null)
            {
                throw new DtpException("cannot read OSSystemPerf from PDH performance counters");
            }
            // One CollectData call refreshes all counters before each one is read.
            this._osPerfQuery.CollectData();
            var osPerfResult = new List<CollectionDatatypeItem<OSSystemPerf>>();
            // Returns exactly one item stamped with the current UTC time; fields whose counters
            // failed are null.
            osPerfResult.Add(new CollectionDatatypeItem<OSSystemPerf>(new OSSystemPerf()
            {
                ProcessorQueueLength = this.ReadValue<UInt32>(PerfCounterIndex.ProcessorQueueLength),
                Threads = this.ReadValue<UInt32>(PerfCounterIndex.Threads),
                Processes = this.ReadValue<UInt32>(PerfCounterIndex.Processes),
                SystemUpTimeInSeconds = this.ReadValue<UInt64>(PerfCounterIndex.SystemUpTime),
                FileReadBytesPerSec = this.ReadValue<UInt64>(PerfCounterIndex.FileReadBytesPerSec),
                FileReadOperationsPerSec = this.ReadValue<UInt32>(PerfCounterIndex.FileReadOperationsPerSec),
                FileWriteBytesPerSec = this.ReadValue<UInt64>(PerfCounterIndex.FileWriteBytesPerSec),
                FileWriteOperationsPerSec = this.ReadValue<UInt32>(PerfCounterIndex.FileWriteOperationsPerSec),
            },
                OsPerfItemId,
                DateTimeOffset.UtcNow));
            return osPerfResult;
        }
        private T? ReadValue<T>(PerfCounterIndex index) where T : struct
        {
            try
            {
                // A missing entry makes the dictionary indexer throw KeyNotFoundException, which
                // is caught here like a read error and turned into null plus a log line.
                return this._counterMap[index].ReadValue<T>();
            }
            catch (Exception ex)
            {
                this._log.Error($"failed to read value from counter '{index}': {ex.Message}");
                return null;
            }
        }
    }
}
