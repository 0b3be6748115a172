/*
 * Exercises the process performance monitor, its per-process counter and the GPU-process killer
 * against real Linux processes. Each test starts a copy of a system binary under a name made
 * unique by the test process id, so lookups by name only match processes the test started. The
 * copies go into a shared list that Dispose kills before it deletes the temp folder. Monitor runs
 * a monitor for a set time, saves its CSV and returns each row's numbers. Expected memory comes
 * from /proc status, so the tests need Linux procfs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using IXVEVO.TouchpointAnalyticsClient.API.Performance;
using IXVEVO.TouchpointAnalyticsClient.Commons.Handler;
using Xunit;

namespace IXVEVO.TouchpointAnalyticsClient.Tests
{
    public class PerformanceMonitorTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own folder for binary copies
        /// and the CSV.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "pmtests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Holds every process started through StartCopy, plus grandchildren found later; Dispose
        /// kills all of them.
        /// </summary>
        private readonly List<Process> _started = new List<Process>();

        public PerformanceMonitorTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            // Last started first, so that a shell reaps the child it waits for.
            foreach (Process p in Enumerable.Reverse(_started))
            {
                // Kill throws InvalidOperationException for a process that has already ended, and
                // that exception is caught below.
                try
                {
                    p.Kill();
                }
                catch (InvalidOperationException)
                {
                    // already ended
                }
            }
            // Runs only after every kill, so no test process is left running from the deleted
            // folder.
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Runs a copy of <paramref name="program"/> under <paramref name="name"/>, a process name
        /// no other process has.
        /// </summary>
        private Process StartCopy(string program, string name, string args)
        {
            string path = Path.Combine(_dir, name);
            // If a test reuses a name, the existing copy is started again; File.Copy would throw
            // on an existing target.
            if (!File.Exists(path))
            {
                File.Copy(program, path);
            }
            // Without the shell, the started process is the copy itself, so its process name is
            // the copied file's name.
            Process p = Process.Start(new ProcessStartInfo(path, args) { UseShellExecute = false });
            _started.Add(p);
            return p;
        }

        /// <summary>
        /// Monitors <paramref name="name"/> for <paramref name="ms"/> at 500 ms and returns the CSV
        /// rows as fields, checking the header and that one event came per row.
        /// </summary>
        private List<double[]> Monitor(string name, int ms, Action beforeStop = null)
        {
            var monitor = new PerformanceMonitor();
            int events = 0;
            // The handler may run off the test thread, so the count uses Interlocked; it is later
            // compared with the CSV row count.
            monitor.SnapshotGenerated += s => Interlocked.Increment(ref events);
            // At a 500 ms interval, 5000 ms gives about 10 rows, which the busy test accepts as 9
            // to 12.
            monitor.Start(name, 500);
            Thread.Sleep(ms);
            // Runs while sampling is still going, so a value read here matches the last rows.
            beforeStop?.Invoke();
            monitor.Stop();
            // Leaves time for a sample in flight when Stop returns, so the event count and the CSV
            // agree.
            Thread.Sleep(200);
            string csv = Path.Combine(_dir, "perf.csv");
            monitor.SaveCsvFile(csv);

            string[] lines = File.ReadAllLines(csv);
            Assert.StartsWith("\"DateTime\";\"CPU Load (%)\";\"RAM in Use (MB)\";", lines[0]);
            Assert.Equal(events, lines.Length - 1);
            // Skip(1) drops the header. In each row the DateTime field is dropped and the rest is
            // parsed with the invariant culture, so r[0] is CPU load and r[1] is RAM in MB.
            return lines.Skip(1).Select(l => l.Split(';').Skip(1)
                .Select(f => double.Parse(f, CultureInfo.InvariantCulture)).ToArray()).ToList();
        }

        private static double WorkingSetMb(int pid)
        {
            // The line looks like "VmRSS:     1536 kB"; splitting on spaces and tabs makes field
            // [1] "1536", and dividing by 1024 gives 1.5 MB.
            string rss = File.ReadAllLines("/proc/" + pid + "/status").First(l => l.StartsWith("VmRSS:"));
            return double.Parse(rss.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)[1]) / 1024.0;
        }

        [Fact]
        public void BusyProcessGivesRowsWithItsCpuLoadAndWorkingSet()
        {
            string name = "pmbusy" + Process.GetCurrentProcess().Id;
            // An endless empty shell loop keeps one core busy and its memory steady.
            Process busy = StartCopy("/bin/sh", name, "-c \"while :; do :; done\"");
            double rssMb = 0;

            // RSS is read just before Stop, which makes it comparable with the last rows.
            List<double[]> rows = Monitor(name, 5000, () => rssMb = WorkingSetMb(busy.Id));

            Assert.InRange(rows.Count, 9, 12);
            // The first two rows may come before the counters have been read twice.
            Assert.All(rows.Skip(2), r => Assert.True(r[0] > 0, "CPU load " + r[0]));
            // Each later row's RAM must be within 0.3 MB of that RSS reading.
            Assert.All(rows.Skip(2), r => Assert.InRange(r[1], rssMb - 0.3, rssMb + 0.3));
        }

        [Fact]
        public void UnknownProcessGivesRowsOfZeros()
        {
            // No started process has this name; 1500 ms at 500 ms gives about 3 rows, accepted as
            // 2 to 4.
            List<double[]> rows = Monitor("pmnosuchprocess", 1500);

            Assert.InRange(rows.Count, 2, 4);
            // new double[4] is four zeros, so the first four numbers of every row must be zero.
            Assert.All(rows, r => Assert.Equal(new double[4], r.Take(4)));
        }

        [Fact]
        public void ProcessExitingMidwayKeepsTheMonitorRunning()
        {
            string name = "pmexit" + Process.GetCurrentProcess().Id;
            // This sleep exits after 2 s, partway through the 4.5 s of monitoring.
            StartCopy("/bin/sleep", name, "2");

            List<double[]> rows = Monitor(name, 4500);

            // 4500 / 500 = 9 rows, accepted as 8 to 11, which shows sampling went on after the
            // process ended.
            Assert.InRange(rows.Count, 8, 11);
            // At least one row from while the process lived has memory; the last row, taken after
            // it ended, has zero CPU and RAM.
            Assert.Contains(rows, r => r[1] > 0);
            Assert.Equal(new double[2], rows.Last().Take(2));
        }

        [Fact]
        public void StoppedCounterKeepsItsReadingsWhileAnotherRuns()
        {
            string name = "pmpair" + Process.GetCurrentProcess().Id;
            StartCopy("/bin/sleep", name, "2");
            // Two counters on the same process at 200 ms, each keeping its own readings.
            var first = new ProcessPerformanceCounter(name, 200);
            var second = new ProcessPerformanceCounter(name, 200);
            first.StartCollecting();
            second.StartCollecting();
            Thread.Sleep(1000);
            first.StopCollecting();
            Assert.NotNull(first.AverageMemoryUsage);

            // The process ends; the stopped counter no longer looks for it.
            Thread.Sleep(2000);
            second.StopCollecting();
            Assert.NotNull(first.AverageMemoryUsage);
            // The counter that was still running when the process ended is expected to report no
            // average.
            Assert.Null(second.AverageMemoryUsage);
        }

        [Fact]
        public void KillGpuProcessByParentIdEndsOnlyTheParentsGpuChildren()
        {
            string gpu = "tagpu" + Process.GetCurrentProcess().Id;
            Process gpuChild = StartCopy("/bin/sleep", gpu, "30");
            Process otherChild = StartCopy("/bin/sleep", "taother" + Process.GetCurrentProcess().Id, "30");
            // A GPU helper with another parent: the shell's child.
            StartCopy("/bin/sh", "tash" + Process.GetCurrentProcess().Id, "-c \"" + Path.Combine(_dir, gpu) + " 31; :\"");
            // Gives the shell time to start its child. The trailing ":" in the shell command makes
            // the GPU-named copy a separate child of the shell, so it is a grandchild of the test
            // process.
            Thread.Sleep(300);

            // The test process id is the parent passed in.
            new GPUProcessInfoHandler().KillGpuProcessByParentId(Process.GetCurrentProcess().Id);

            // The direct GPU-named child must end within 2 s, while the other direct child keeps
            // running.
            Assert.True(gpuChild.WaitForExit(2000));
            Assert.False(otherChild.HasExited);
            Process[] grandchildren = Process.GetProcessesByName(gpu);
            // The grandchild was not started through StartCopy, so it is added here for Dispose to
            // kill.
            _started.AddRange(grandchildren);
            // Only the shell's child should still carry the GPU name.
            Assert.Single(grandchildren);
        }
    }
}
