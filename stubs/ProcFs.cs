// Helper of the Linux replacements for PDH, WMI and processor affinity: the processors and
// their topology, as /proc and /sys give them.
namespace Torritix.TechHub.Common.Utilities
{
    internal static class ProcFs
    {
        /// <summary>
        /// The fields after the name of each "cpuN" line of /proc/stat, by N; the summed "cpu"
        /// line comes under -1.
        /// </summary>
        public static Dictionary<int, ulong[]> CpuTimes() => File.ReadLines("/proc/stat")
            .Where(line => line.StartsWith("cpu"))
            .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .ToDictionary(fields => fields[0] == "cpu" ? -1 : int.Parse(fields[0][3..]), fields => fields[1..].Select(ulong.Parse).ToArray());

        /// <summary>the processors of /proc/stat, in order</summary>
        public static int[] Cpus() => CpuTimes().Keys.Where(n => n >= 0).Order().ToArray();

        /// <summary>a topology value of the processor, 0 where it is missing or negative</summary>
        public static int Topology(int cpu, string name) =>
            int.TryParse(ReadOrNull($"/sys/devices/system/cpu/cpu{cpu}/topology/{name}"), out int value) && value > 0 ? value : 0;

        public static string? ReadOrNull(string path)
        {
            try
            {
                return File.ReadAllText(path).Trim();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}
