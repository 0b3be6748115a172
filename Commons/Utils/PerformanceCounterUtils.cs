using System.Diagnostics;
using System.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Creates performance counters for the instance names this platform uses.
    /// </summary>
    public static class PerformanceCounterUtils
    {
        private const string PROCESS_CATEGORY = "Process";

        /// <summary>
        /// Opens the read-only counter <paramref name="counter"/> of <paramref name="category"/>.
        /// For the "Process" category <paramref name="instance"/> is a process name: where the
        /// platform names process instances by id ("pid/name" or "pid", as Mono does; a counter on
        /// the bare name reads 0) the instance of the process with that name and the lowest id is
        /// used, otherwise the name as given (Windows names them after the process).
        /// It may throw, e.g. for a category the platform does not provide.
        /// </summary>
        public static PerformanceCounter CreatePrefCounterInstance(string category, string counter, string instance)
        {
            if (category == PROCESS_CATEGORY)
            {
                Process[] processes = Process.GetProcessesByName(instance);
                if (processes.Length > 0)
                {
                    string pid = processes.Min(p => p.Id).ToString();
                    foreach (Process p in processes)
                    {
                        p.Dispose();
                    }
                    instance = new PerformanceCounterCategory(category).GetInstanceNames()
                        .FirstOrDefault(name => name == pid || name.StartsWith(pid + "/")) ?? instance;
                }
            }
            return new PerformanceCounter(category, counter, instance);
        }
    }
}
