// Replacement for the Windows performance counters (PDH) on Linux: the counters that the Cpu
// Collector opens, computed from /proc and /sys between the last two samples of a query.
using System.Diagnostics;

namespace Torritix.TechHub.Common.Utilities
{
    public interface IPdhQuery : IDisposable
    {
        string[] GetInstanceNames(string category);
        IPdhCounter CreateCounter(string category, string counter, string instance);
        void CollectData();
    }

    public interface IPdhCounter
    {
        T ReadValue<T>() where T : struct;
    }

    public sealed class PdhQuery : IPdhQuery
    {
        private const string ProcessorCategory = "Processor Information";
        private const string SystemCategory = "System";
        private static readonly string[] ProcessorCounters = ["% C1 Time", "% C2 Time", "% C3 Time", "% Idle Time", "% Processor Time"];
        private static readonly string[] SystemCounters = ["Processor Queue Length", "Threads", "Processes", "System Up Time",
            "File Read Bytes/sec", "File Read Operations/sec", "File Write Bytes/sec", "File Write Operations/sec"];
        private static readonly string[] IoFields = ["rchar", "syscr", "wchar", "syscw"]; // in the order of the file counters

        private readonly HashSet<string> _categories = new();
        private Sample? _previous;
        private Sample? _current;

        public static IPdhQuery OpenQuery() => new PdhQuery();

        /// <summary>
        /// Every processor is put in processor group 0, even past 64 processors, whereas Windows
        /// names Processor Information instances by group and number, so processors of a second
        /// group would appear there as 1,N.
        /// </summary>
        public string[] GetInstanceNames(string category) => category switch
        {
            ProcessorCategory => [.. ProcFs.Cpus().Select(n => $"0,{n}"), "0,_Total", "_Total"],
            SystemCategory => [],
            _ => throw new InvalidOperationException($"the performance counter category '{category}' does not exist"),
        };

        public IPdhCounter CreateCounter(string category, string counter, string instance)
        {
            string[] instances = category == SystemCategory ? [string.Empty] : this.GetInstanceNames(category);
            string[] counters = category == SystemCategory ? SystemCounters : ProcessorCounters;
            if (!counters.Contains(counter) || !instances.Contains(instance))
                throw new InvalidOperationException($"the performance counter '\\{category}({instance})\\{counter}' does not exist");
            this._categories.Add(category);
            // -1 stands for a total over all processors
            int cpu = int.TryParse(instance.Split(',').Last(), out int n) ? n : -1;
            return new Counter(this, counter, cpu);
        }

        /// <summary>
        /// Takes one sample for the query's counters and keeps the one before.
        /// </summary>
        public void CollectData()
        {
            this._previous = this._current;
            this._current = new Sample(this._categories);
        }

        /// <summary>
        /// Closes the query: its samples are released, and its counters have no data to read.
        /// </summary>
        public void Dispose() => (this._previous, this._current) = (null, null);

        private sealed class Sample
        {
            public readonly long Ticks = Stopwatch.GetTimestamp();
            public Dictionary<int, ulong[]> CpuTimes = new();
            public Dictionary<int, ulong[]> IdleStateTimes = new(); // microseconds in cpuidle states 1, 2, 3
            public ulong QueueLength, Threads, Processes, UpTime;
            public Dictionary<int, ulong[]> Io = new(); // by process id, in the order of IoFields

            public Sample(HashSet<string> categories)
            {
                if (categories.Contains(ProcessorCategory))
                {
                    this.CpuTimes = ProcFs.CpuTimes();
                    foreach (int cpu in this.CpuTimes.Keys.Where(n => n >= 0))
                        this.IdleStateTimes[cpu] = [.. Enumerable.Range(1, 3).Select(state =>
                            ulong.TryParse(ProcFs.ReadOrNull($"/sys/devices/system/cpu/cpu{cpu}/cpuidle/state{state}/time"), out ulong t) ? t : 0)];
                }
                if (categories.Contains(SystemCategory))
                {
                    // procs_running counts the tasks that are running as well as those ready to
                    // run, while the Windows counter Processor Queue Length counts only the
                    // threads waiting for a processor, not the running ones.
                    this.QueueLength = ulong.Parse(File.ReadLines("/proc/stat").First(l => l.StartsWith("procs_running ")).Split(' ')[1]);
                    this.Threads = ulong.Parse(File.ReadAllText("/proc/loadavg").Split(' ')[3].Split('/')[1]);
                    this.UpTime = (ulong)double.Parse(File.ReadAllText("/proc/uptime").Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture);
                    foreach (var dir in Directory.EnumerateDirectories("/proc"))
                    {
                        if (!int.TryParse(Path.GetFileName(dir), out int pid)) continue;
                        this.Processes++;
                        var io = ProcFs.ReadOrNull($"{dir}/io")?.Split('\n').Select(l => l.Split(": ")).ToDictionary(f => f[0], f => ulong.Parse(f[1]));
                        // Processes whose io file cannot be read are left out of the file rates.
                        // rchar and wchar count every read and write call, pipes and sockets
                        // included, while the Windows File Read and Write counters cover only file
                        // system operations.
                        if (io != null) this.Io[pid] = [.. IoFields.Select(field => io[field])];
                    }
                }
            }
        }

        private sealed class Counter(PdhQuery query, string name, int cpu) : IPdhCounter
        {
            public T ReadValue<T>() where T : struct
            {
                var current = query._current ?? throw new InvalidOperationException($"no data was collected for '{name}'");
                double value = name switch
                {
                    "Processor Queue Length" => current.QueueLength,
                    "Threads" => current.Threads,
                    "Processes" => current.Processes,
                    "System Up Time" => current.UpTime,
                    "% Idle Time" => 100 * this.IdleShare(current),
                    "% Processor Time" => 100 * (1 - this.IdleShare(current)),
                    "% C1 Time" or "% C2 Time" or "% C3 Time" => this.IdleStateShare(current, name[3] - '1'),
                    _ => this.IoRate(current, Array.IndexOf(SystemCounters, name) - 4),
                };
                return (T)Convert.ChangeType(value, typeof(T));
            }

            /// <summary>
            /// A rate counter needs the sample before the current one, as PDH does.
            /// </summary>
            private Sample Previous() => query._previous ?? throw new InvalidOperationException($"'{name}' needs two samples");

            private double Seconds(Sample current) => Math.Max(current.Ticks - this.Previous().Ticks, 1) / (double)Stopwatch.Frequency;

            /// <summary>idle and iowait over all time of /proc/stat, between the last two samples</summary>
            private double IdleShare(Sample current)
            {
                ulong[] now = current.CpuTimes[cpu], before = this.Previous().CpuTimes[cpu];
                double Delta(int from, int count) => now.Skip(from).Take(count).Zip(before.Skip(from).Take(count), (a, b) => (double)a - b).Sum();
                return Math.Clamp(Delta(3, 2) / Math.Max(Delta(0, 8), 1), 0, 1);
            }

            /// <summary>the percent of wall time in a cpuidle state, the mean of the processors for a total</summary>
            private double IdleStateShare(Sample current, int state)
            {
                var previous = this.Previous();
                double wallMicroseconds = this.Seconds(current) * 1e6;
                var shares = current.IdleStateTimes
                    .Where(kvp => (cpu < 0 || kvp.Key == cpu) && previous.IdleStateTimes.ContainsKey(kvp.Key))
                    .Select(kvp => Math.Clamp(100 * ((double)kvp.Value[state] - previous.IdleStateTimes[kvp.Key][state]) / wallMicroseconds, 0, 100))
                    .ToList();
                return shares.Count > 0 ? shares.Average() : 0;
            }

            /// <summary>the per-second change of an io field, summed over the processes</summary>
            private double IoRate(Sample current, int field)
            {
                var previous = this.Previous();
                double delta = current.Io.Sum(kvp => Math.Max(0, (double)kvp.Value[field] - (previous.Io.TryGetValue(kvp.Key, out var before) ? before[field] : 0)));
                return delta / this.Seconds(current);
            }
        }
    }
}
