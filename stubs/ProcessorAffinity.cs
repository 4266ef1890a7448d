// Replacement for the SDK's processor affinity on Linux: one entry per logical processor of
// /proc/stat, its socket from /sys topology, and Run binds the calling thread to it through
// sched_setaffinity of libc.
using System.ComponentModel;
using System.Runtime.InteropServices;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Utilities;

namespace Torritix.TechHub.Sdk.Common
{
    public interface IProcessorAffinity
    {
        int SocketId { get; }
        void Run(Action action);
    }

    public sealed class ProcessorAffinity(int processor, int socketId) : IProcessorAffinity
    {
        private const int MaskWords = 16; // 1024 processors

        public int SocketId => socketId;

        public static IEnumerable<IProcessorAffinity> GetAllProcessorAffinities(ILog log)
        {
            var all = ProcFs.Cpus().Select(n => new ProcessorAffinity(n, ProcFs.Topology(n, "physical_package_id"))).ToList();
            log.Trace($"{all.Count} logical processors in {all.Select(p => p.SocketId).Distinct().Count()} socket(s)");
            return all;
        }

        /// <summary>
        /// Runs the action with the calling thread bound to this processor, and restores the
        /// thread's mask after.
        /// </summary>
        public void Run(Action action)
        {
            var saved = new ulong[MaskWords];
            Check(sched_getaffinity(0, MaskWords * sizeof(ulong), saved));
            var mask = new ulong[MaskWords];
            mask[processor / 64] = 1UL << (processor % 64);
            Check(sched_setaffinity(0, MaskWords * sizeof(ulong), mask));
            try
            {
                action();
            }
            finally
            {
                Check(sched_setaffinity(0, MaskWords * sizeof(ulong), saved));
            }
        }

        private static void Check(int result)
        {
            if (result != 0) throw new Win32Exception(Marshal.GetLastPInvokeError());
        }

        [DllImport("libc.so.6", SetLastError = true)]
        private static extern int sched_getaffinity(int pid, nuint size, ulong[] mask);

        [DllImport("libc.so.6", SetLastError = true)]
        private static extern int sched_setaffinity(int pid, nuint size, ulong[] mask);
    }
}
