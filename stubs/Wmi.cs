// Replacement for WMI on Linux: the class Win32_Processor of root\cimv2, one object per physical
// package, from /proc/cpuinfo and /sys. Any other class throws, as WMI does for a class it lacks.
namespace Torritix.TechHub.Common.Utilities
{
    public sealed class WmiObject(Dictionary<string, object> properties)
    {
        public T GetValueOrDefault<T>(string name, T defaultValue) =>
            properties.TryGetValue(name, out var value) ? (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T)) : defaultValue;
    }

    public sealed class WmiObjectList : List<WmiObject>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    public sealed class SmarterWmiHelper2(string scope, string className)
    {
        public WmiObjectList Get()
        {
            if (!scope.Equals(@"root\cimv2", StringComparison.OrdinalIgnoreCase) || className != "Win32_Processor")
                throw new InvalidOperationException($"Invalid class '{scope}:{className}'");
            // "key: value" lines of /proc/cpuinfo, by processor
            var cpuInfo = new Dictionary<int, Dictionary<string, string>>();
            foreach (var block in File.ReadAllText("/proc/cpuinfo").Split("\n\n", StringSplitOptions.RemoveEmptyEntries))
            {
                var fields = block.Split('\n').Select(l => l.Split(':', 2)).Where(f => f.Length == 2)
                    .GroupBy(f => f[0].Trim()).ToDictionary(g => g.Key, g => g.First()[1].Trim());
                if (fields.TryGetValue("processor", out var n) && int.TryParse(n, out int cpu)) cpuInfo[cpu] = fields;
            }
            var list = new WmiObjectList();
            foreach (var package in ProcFs.Cpus().GroupBy(n => ProcFs.Topology(n, "physical_package_id")).OrderBy(g => g.Key))
            {
                int first = package.First();
                // Only DeviceID, the two counts, Name, Manufacturer and the two clock speeds are
                // filled. Win32_Processor itself has many more properties, such as Architecture
                // and L2CacheSize, and GetValueOrDefault answers those here with the caller's
                // default.
                var properties = new Dictionary<string, object>
                {
                    ["DeviceID"] = $"CPU{package.Key}",
                    ["NumberOfLogicalProcessors"] = (uint)package.Count(),
                    ["NumberOfCores"] = (uint)package.Select(n => ProcFs.Topology(n, "core_id")).Distinct().Count(),
                };
                var info = cpuInfo.GetValueOrDefault(first) ?? new();
                if (info.TryGetValue("model name", out var name)) properties["Name"] = name;
                if (info.TryGetValue("vendor_id", out var vendor)) properties["Manufacturer"] = vendor;
                string cpufreq = $"/sys/devices/system/cpu/cpu{first}/cpufreq";
                if (info.TryGetValue("cpu MHz", out var mhz) && double.TryParse(mhz, System.Globalization.CultureInfo.InvariantCulture, out double clock))
                    properties["CurrentClockSpeed"] = (uint)clock;
                else if (uint.TryParse(ProcFs.ReadOrNull($"{cpufreq}/scaling_cur_freq"), out uint curKHz))
                    properties["CurrentClockSpeed"] = curKHz / 1000;
                if (uint.TryParse(ProcFs.ReadOrNull($"{cpufreq}/cpuinfo_max_freq"), out uint maxKHz))
                    properties["MaxClockSpeed"] = maxKHz / 1000;
                list.Add(new WmiObject(properties));
            }
            return list;
        }
    }
}
