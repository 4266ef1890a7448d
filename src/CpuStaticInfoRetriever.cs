/*
 * Builds one static-information item per processor package from the WMI class Win32_Processor,
 * keyed by an ItemId made from the object's DeviceID. All items of a call share one timestamp, and
 * a failed query is logged and then rethrown to the caller.
 */
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Utilities;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.Plugins
{
    public interface ICpuStaticInfoRetriever
    {
        List<CollectionDatatypeItem<CpuStaticInfo>> GetCpuInformation();
    }

    /// <summary>
    /// Reads the static information of each CPU from WMI Win32_Processor.
    /// </summary>
    public class CpuStaticInfoRetriever : ICpuStaticInfoRetriever
    {
        private readonly ILog _log;

        public CpuStaticInfoRetriever(ILog log, ICommonPlatformServices? cps)
        {
            this._log = log;
        }

        /// <summary>
        /// One item per Win32_Processor object, with the ItemId "Cpu_N" of its DeviceID "CPUN"
        /// </summary>
        public List<CollectionDatatypeItem<CpuStaticInfo>> GetCpuInformation()
        {
            // The time is taken once, before the query, so every item of one call carries the same
            // timestamp however long WMI takes.
            var ts = DateTimeOffset.UtcNow;
            try
            {
                // The list is disposed when the method returns, which is why the lazy Select must
                // be turned into a list with ToList inside this scope; returning the bare query
                // would enumerate the objects after disposal.
                using var wmi = new SmarterWmiHelper2(@"root\cimv2", "Win32_Processor").Get();
                // A property that the object lacks falls back to an empty string or to 0; the 0u
                // literal makes the read type uint for the three counts and speeds.
                return wmi.Select(obj => new CollectionDatatypeItem<CpuStaticInfo>(new CpuStaticInfo()
                    {
                        Name = obj.GetValueOrDefault("Name", string.Empty),
                        Manufacturer = obj.GetValueOrDefault("Manufacturer", string.Empty),
                        NumberOfCores = obj.GetValueOrDefault("NumberOfCores", 0u),
                        NumberOfLogicalProcessors = obj.GetValueOrDefault("NumberOfLogicalProcessors", 0u),
                        MaxClockSpeed = obj.GetValueOrDefault("MaxClockSpeed", 0u),
                    },
                    new ItemId(CpuCollector.ToCpuName(obj.GetValueOrDefault("DeviceID", string.Empty))),
                    ts))
                    .ToList();
            }
            catch (Exception ex)
            {
                this._log.Error(ex, "failed to query WMI Win32_Processor");
                // A bare throw keeps the original exception and its stack trace, so the caller
                // sees the WMI failure itself, logged once here.
                throw;
            }
        }
    }
}
