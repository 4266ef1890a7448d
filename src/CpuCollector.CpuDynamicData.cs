/*
 * Builds per-processor performance counters for each CPU and turns them into CpuDynamicData on
 * every poll. At start, an IPF client is taken from the platform services when one is available.
 * BuildAllPerformanceCounters then opens one PDH query, creates five counters for each "Processor
 * Information" instance, and groups them under a CPU key in _cpuMiscDataMap. It samples once and
 * then waits a second. Each later call to GetAllCpuDynamicData refreshes that shared query, reads
 * the counters, and adds a per-core frequency from IPF when it has one. OnStart_IpfClient must run
 * before OnStart_CpuDynamicData, which skips its IPF listing while the client is null.
 */
using Torritix.TechHub.Common.Utilities;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces;
using Torritix.TechHub.Plugins.CommonPlatformServices.Utilities;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Newtonsoft.Json;

namespace Torritix.TechHub.Plugins
{
    public partial class CpuCollector // CpuDynamicData
    {
        /// <summary>
        /// Stays null when no platform services were passed in or the lookup threw; every reader in
        /// this class goes through a null check or ?., so IPF-based fields then simply stay null.
        /// </summary>
        private IIntelIpfClient? _ipfClient;
        private void OnStart_IpfClient(ICommonPlatformServices? cps)
        {
            try
            {
                this._ipfClient = cps?.GetIntelIpfClient();
            }
            catch (Exception ex)
            {
                this._log.Error($"failed to initialize Intel IPF: {ex.Message}");
                this._ipfClient = null;
            }
        }
        private const string IpfCpuPerfDomain = "Platform.CPU.Performance";
        /// <summary>
        /// Counters holds one counter per entry of counterNames, in the same order, so
        /// GetAllCpuDynamicData can read them by position 0 to 4.
        /// </summary>
        record ProcessorMisc(string Name, int ProcessorIndex, IPdhCounter[] Counters); // keep the same semantics as "ProcessorPerformance"
        const int FirstSampleTime = 1000;// milliseconds
        IPdhQuery? _pcQuery = null;
        /// <summary>
        /// Keys are CPU names built from counter instance names, such as "Cpu_0" or "Cpu_total".
        /// </summary>
        private Dictionary<string, CpuMisc> _cpuMiscDataMap = new();// indexed by ItemId
        record CpuMisc(int CpuIndex, uint? CurrentClockSpeed, List<ProcessorMisc> Processors);
        private void OnStart_CpuDynamicData()
        {
            this.BuildAllPerformanceCounters();
            // The counters above are built whether or not IPF is present; only the listing of IPF
            // data items below needs the client.
            if (this._ipfClient == null) return;
            var domain = IpfCpuPerfDomain;
            try
            {
                var ipfAttributes = this._ipfClient.GetProperties(domain);
                List<string> messages = [$"data items supported at domain '{domain}':"];
                foreach (var (name, type) in ipfAttributes)
                {
                    messages.Add($"  {name}: {type}");
                }
                this._log.Trace(string.Join(System.Environment.NewLine, messages));
            }
            catch (Exception ex)
            {
                this._log.Error($"failed to query IPF information at domain '{domain}':")
                    .Debug(ex);
            }
        }
        private void BuildAllPerformanceCounters()
        {
            // Accepts only strings that parse as an unsigned 32-bit number, so "_Total" and an
            // empty string are rejected.
            bool IsInt(string str) => UInt32.TryParse(str, out uint _);

            var categoryName = "Processor Information";
            string[] counterNames = [
                "% C1 Time",
                "% C2 Time",
                "% C3 Time",
                "% Idle Time",
                "% Processor Time"
            ];
            if (this._pcQuery == null) this._pcQuery = PdhQuery.OpenQuery();
            // The WMI result set is used twice below, for diagnostics on failure and for clock
            // speeds, and is disposed when the method returns.
            using var wmi = new SmarterWmiHelper2(@"root\cimv2", "Win32_Processor").Get();
            string[]? instNames = null;
            try
            {
                instNames = this._pcQuery.GetInstanceNames(categoryName);
            }
            catch (Exception ex)
            {
                this._log.Error(ex, "failed to get instance names of perf counters");
                // Without instance names there is no counter to read; the query is closed and
                // dropped, and the WMI device ids are logged for diagnosis.
                this._pcQuery.Dispose();
                this._pcQuery = null;
                try
                {
                    this._log.Debug("DeviceID of processors from WMI Win32_Processor: " + string.Join(", ",
                            wmi.Select(obj => obj.GetValueOrDefault("DeviceID", default(string))))
                        );
                }
                catch (Exception e)
                {
                    this._log.Error(e, "failed to query DeviceIDs from WMI Win32_Processor");
                }
            }
            // Without instance names nothing is built, so GetAllCpuDynamicData returns an empty
            // map and its ?. skips collection on the dropped query.
            if (instNames == null) return;
            foreach (var instName in instNames)
            {
                var splits = instName.Split(',');
                var first = splits.FirstOrDefault();
                if (first == null) continue;
                // Kept instances are "N,M" pairs and the bare "_Total"; a first part that is
                // neither a number nor "_Total" is skipped, and so are group totals such as
                // "0,_Total".
                if (!IsInt(first) && first != "_Total") continue;
                var second = splits.ElementAtOrDefault(1);
                if (IsInt(first) && second == "_Total") continue;

                // Worked: "0,3" gives cpuName "Cpu_0", procName "Processor3" and procIndex 3;
                // "_Total" gives "Cpu_total", "Processor" and -1, since it has no second part.
                string cpuName = $"Cpu_{first.ToLower().TrimStart('_')}";
                var procName = $"Processor{second}";
                int procIndex = Int32.TryParse(second, out int val) ? val : -1;
                // get CurrentClockSpeed from Win32_Processor
                if (this._cpuMiscDataMap.TryGetValue(cpuName, out var cpuMisc) == false)
                {
                    // Runs only for the first processor seen for a CPU: the WMI DeviceID, mapped
                    // through ToCpuName, must equal this name; when no WMI object matches, the
                    // clock speed is null rather than 0.
                    uint? freqInMHz = wmi.FirstOrDefault(obj => ToCpuName(obj.GetValueOrDefault("DeviceID", default(string))) == cpuName)
                        ?.GetValueOrDefault("CurrentClockSpeed", 0u);
                    int cpuIndex = Int32.TryParse(first, out val) ? val : -1;
                    this._cpuMiscDataMap[cpuName] = cpuMisc = new CpuMisc(cpuIndex, freqInMHz, new List<ProcessorMisc>());
                }
                cpuMisc.Processors.Add(new ProcessorMisc(procName, procIndex, counterNames
                    .Select(counterName => this._pcQuery.CreateCounter(categoryName, counterName, instName))
                    .ToArray()));
            }
            // sort the Processors of each Cpu by their index - make sure we get P0/ P1...
            foreach (var (cpuName, cpuMisc) in this._cpuMiscDataMap)
            {
                // Indexes are small, so subtracting them cannot overflow; the -1 of a total
                // instance sorts first.
                cpuMisc.Processors.Sort((a, b) => a.ProcessorIndex - b.ProcessorIndex);
            }
            // give the perf counter a chance to become ready
            this._pcQuery.CollectData();
            // Blocks start-up for a full second, so the next CollectData has an earlier sample to
            // compute the percentages from.
            Thread.Sleep(FirstSampleTime);
        }
        internal static string ToCpuName(string id)
        {
            // Worked: "CPU0" becomes "Cpu_0", matching the keys built from counter names; a null
            // or empty id gives an empty string, which matches no key.
            return string.IsNullOrEmpty(id) ? string.Empty : id.Replace("CPU", "Cpu_", StringComparison.OrdinalIgnoreCase);
        }
        private Dictionary<string, CpuDynamicData> GetAllCpuDynamicData()
        {
            // 1. get supported frequency levels if any
            var domain = string.Join('.', IpfCpuPerfDomain, "Core");
            // Per-core frequencies reported by IPF. OfType drops elements without a readable
            // Frequency, and the whole array is null without an IPF client.
            var freqArray = this._ipfClient?.GetArray(domain, true, this._log)?
                .Select(element => element.GetProperty("Frequency", true, this._log)?.AsType<uint>(true, this._log))
                .OfType<uint>().ToArray();

            // 2. refresh the data
            this._pcQuery?.CollectData();


            // 3. build and return the results
            return this._cpuMiscDataMap.ToDictionary(
                kvp => kvp.Key,
                kvp =>
                {
                    var dynamicData = new CpuDynamicData()
                    {
                        CurrentClockSpeedMHz = kvp.Value.CurrentClockSpeed,
                    };
                    // Counter indexes follow the order of counterNames. A per-processor frequency
                    // is set only on CPU index 0 and only for an index inside the array. With 8
                    // frequencies, Processor3 gets freqArray[3], while the total instance (index
                    // -1) and Processor9 get null.
                    dynamicData.Processors.AddRange(kvp.Value.Processors.Select(p => new ProcessorPerformance()
                    {
                        Name = p.Name,
                        PercentC1Time = p.Counters[0].ReadValue<ulong>(),
                        PercentC2Time = p.Counters[1].ReadValue<ulong>(),
                        PercentC3Time = p.Counters[2].ReadValue<ulong>(),
                        PercentIdleTime = p.Counters[3].ReadValue<ulong>(),
                        PercentProcessorTime = p.Counters[4].ReadValue<ulong>(),
                        CurrentClockSpeedMHz = (kvp.Value.CpuIndex == 0 && p.ProcessorIndex >= 0 && p.ProcessorIndex < (freqArray?.Length ?? 0)) ? freqArray?[p.ProcessorIndex] : default(uint?),
                    }));
                    return dynamicData;
                }
            );
        }
    }
}
