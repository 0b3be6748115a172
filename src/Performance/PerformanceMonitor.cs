using System;
using System.Threading;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using IXVEVO.TouchpointAnalyticsClient.API.Providers;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using System.Globalization;

namespace IXVEVO.TouchpointAnalyticsClient.API.Performance
{
    /// <summary>
    /// This class uses <see cref="ProcessPerformanceCounter"/> to measure the performance of other processes on the system and link them to provider events.
    /// </summary>
    public class PerformanceMonitor
    {
        /// <summary>
        /// System timer responsible for generating snapshots.
        /// </summary>
        private Timer _snapshotTimer;

        /// <summary>
        /// Performance counter for the process being measured
        /// </summary>
        private ProcessPerformanceCounter _counter;

        /// <summary>
        /// Performance counters for the network IN traffic
        /// </summary>
        private List<PerformanceCounter> _networkInCounters;

        /// <summary>
        /// Performance counters for the network OUT traffic
        /// </summary>
        private List<PerformanceCounter> _networkOutCounters;

        /// <summary>
        /// Performance counter for the disk usage bytes per second for writing
        /// </summary>
        private PerformanceCounter _globalDiskWrite;

        /// <summary>
        /// Performance counter for the disk usage bytes per second for reading
        /// </summary>
        private PerformanceCounter _globalDiskRead;

        /// <summary>
        /// Size of the GPU RAM in MB
        /// </summary>
        private int _gRamSize;

        /// <summary>
        /// Delegate for new snapshot.
        /// </summary>
        /// <param name="snapshot"></param>
        public delegate void SnapshotGeneratedHandler(PerformanceSnapshot snapshot);

        /// <summary>
        /// Event triggered after a new snapshot has been generated
        /// </summary>
        public event SnapshotGeneratedHandler SnapshotGenerated;

        /// <summary>
        /// List of all snapshots taken with this monitor
        /// </summary>
        public List<PerformanceSnapshot> AllSnapshots { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public PerformanceMonitor()
        {
            AllSnapshots = new List<PerformanceSnapshot>();
            this._networkInCounters = new List<PerformanceCounter>();
            this._networkOutCounters = new List<PerformanceCounter>();
            
            // Network counters are created once for every interface that exists now. An interface
            // added later is not included in the totals.
            PerformanceCounterCategory pcc = new PerformanceCounterCategory("Network Interface");
            string[] instancenames = pcc.GetInstanceNames();
            foreach (string name in instancenames)
            {
                this._networkInCounters.Add(new PerformanceCounter("Network Interface", "Bytes Received/sec", name));
                this._networkOutCounters.Add(new PerformanceCounter("Network Interface", "Bytes Sent/sec", name));
            }

            ProviderDataQuery query = new ProviderDataQuery("SELECT * FROM Win32_VideoController");
            while (query.MoveNext())
            {
                // Uses the first video controller that reports a positive color depth. For
                // example, AdapterRAM 4294967296 gives 4294967296 / 1024 / 1024 = 4096 MB.
                if (query.ReadInt("CurrentBitsPerPixel") > 0)
                {
                    _gRamSize = (int)(query.ReadLong("AdapterRAM") / 1024 / 1024);
                    break;
                }
            }

            _globalDiskRead = new PerformanceCounter("PhysicalDisk", "Disk Read Bytes/sec", "_Total");
            _globalDiskWrite = new PerformanceCounter("PhysicalDisk", "Disk Write Bytes/sec", "_Total");
        }

        /// <summary>
        /// Starts continuous monitoring of process by process name
        /// </summary>
        /// <param name="processName">The name of the process to monitor</param>
        /// <param name="snapshotInterval">The interval in milliseconds between which snapshots of data should be taken</param>
        public void Start(string processName, int snapshotInterval)
        {
            AllSnapshots.Clear();

            this._counter = new ProcessPerformanceCounter(processName, snapshotInterval);
            this._counter.StartCollecting();

            // Give the counters a chance to initialize.
            Thread.Sleep(100);

            // The first tick fires at once, after the 100 ms warm-up. Ticks run on thread pool
            // threads, so they can overlap with each other and with flushes.
            this._snapshotTimer = new Timer(new TimerCallback(this.SnapshotTick), null, 0, snapshotInterval);
        }

        /// <summary>
        /// Stops performance tracking on process
        /// </summary>
        public void Stop()
        {
            // Start must have been called first, because both of these fields are set only there.
            _counter.StopCollecting();
            this._snapshotTimer.Dispose();
        }

        /// <summary>
        /// Timer event that gets raised whenever trying to collect process performance
        /// </summary>
        /// <param name="state"></param>
        private void SnapshotTick(Object state)
        {
            double? cpuLoad = this._counter.CurrentCpuUsage;
            double? memoryUsage = this._counter.CurrentMemoryUsage;
            double? ioRead = this._counter.CurrentIORead;
            double? ioWrite = this._counter.CurrentIOWrite;

            // The system CPU, RAM, GPU and GPU RAM values are never filled in here, so these
            // snapshot fields are always 0.
            double? systemCpuLoad = null;
            double? systemRamLoad = null;
            double? systemGpuLoad = null;
            double? systemGRamLoad = null;
            double? systemDiskReadLoad = null;
            double? systemDiskWriteLoad = null;
            double networkIn = 0.0;
            double networkOut = 0.0;

            // NETWORK INFORMATION
            foreach (var item in _networkInCounters)
            {
                // Adds up the bytes per second of every interface. The first call to NextValue on
                // a rate counter returns 0, so the first tick reports no traffic.
                networkIn += item.NextValue();
            }
            foreach (var item in _networkOutCounters)
            {
                networkOut += item.NextValue();
            }

            // DISK INFORMATION
            systemDiskReadLoad = _globalDiskRead.NextValue();
            systemDiskWriteLoad = _globalDiskWrite.NextValue();
            

            PerformanceSnapshot snapshot = new PerformanceSnapshot()
            {
                DateTime = DateTime.Now,
                CpuLoad = cpuLoad != null ? (double)cpuLoad : 0.0,
                MemInUse = memoryUsage != null ? (double)memoryUsage : 0.0,
                IORead = ioRead != null ? (double)ioRead * 1024.0 : 0.0,
                IOWrite = ioWrite != null ? (double)ioWrite * 1024.0 : 0.0,
                SystemCpuLoad = systemCpuLoad != null ? (double)systemCpuLoad : 0.0,
                SystemRamInUse = systemRamLoad != null ? (double)systemRamLoad * 1024.0 : 0.0,
                SystemDiskRead = systemDiskReadLoad != null ? (double)systemDiskReadLoad / 1024.0 : 0.0,
                SystemDiskWrite = systemDiskWriteLoad != null ? (double)systemDiskWriteLoad / 1024.0 : 0.0,
                SystemGpuLoad = systemGpuLoad != null ? (double)systemGpuLoad : 0.0,
                SystemGRamInUse = systemGRamLoad != null ? (double)systemGRamLoad * _gRamSize / 100.0 : 0.0,
                SystemNetworkIn = networkIn / 1024.0,
                SystemNetworkOut = networkOut / 1024.0
            };

            // Takes the lock on AllSnapshots that FlushSnapshotsToCsvFile holds while it writes.
            lock (AllSnapshots)
            {
                AllSnapshots.Add(snapshot);
            }
            if (SnapshotGenerated != null)
            {
                SnapshotGenerated(snapshot);
            }
        }

        /// <summary>
        /// Writes a Comma Separated File for this test class
        /// </summary>
        /// <param name="fileName">The path of the CSV file to write</param>
        public void SaveCsvFile(string fileName)
        {
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }

            this.FlushSnapshotsToCsvFile(fileName);
        }

        /// <summary>
        /// This method adds all the snapshots memory into the file.
        /// <remarks>This method is useful for long running performance monitors that cannot have all its data loaded in memory.</remarks>
        /// </summary>
        /// <param name="fileName"></param>
        public void FlushSnapshotsToCsvFile(string fileName)
        {
            

            // The header is written only when the file is new. Later calls append rows under the
            // existing header, and rows use ';' as the separator.
            if (!File.Exists(fileName))
            {
                using (StreamWriter sw = new StreamWriter(fileName, true))
                {
                    sw.WriteLine("\"DateTime\";\"CPU Load (%)\";\"RAM in Use (MB)\";\"I/O Read (kb/s)\";\"I/O Write (kb/s)\";\"System CPU Load (%)\";\"System RAM in Use (MB)\";\"System I/O Read (kb/s)\";\"System I/O Write (kb/s)\";\"System GPU Core Load (%)\";\"System GPU RAM in Use (MB)\";\"System Network In (kb/s)\";\"System Network Out (kb/s)\"");
                }
            }

            lock (AllSnapshots)
            {
                using (StreamWriter sw = new StreamWriter(fileName, true))
                {
                    foreach (PerformanceSnapshot ss in AllSnapshots)
                    {
                        sw.WriteLine(ss.ToCsvString(this._gRamSize));
                    }
                }

                // Rows are written once and then cleared, so the next flush appends only snapshots
                // taken since this one.
                AllSnapshots.Clear();
            }
        }

    }

    /// <summary>
    /// A collection of performance metrics for a process
    /// </summary>
    public class PerformanceSnapshot
    {
        /// <summary>
        /// The date and time the snapshot was taken
        /// </summary>
        public DateTime DateTime { get; set; }

        /// <summary>
        /// CPU Load (%)
        /// </summary>
        public double CpuLoad { get; set; }

        /// <summary>
        /// RAM in Use (MB)
        /// </summary>
        public double MemInUse { get; set; }

        /// <summary>
        /// I/O Read (kb/s)
        /// </summary>
        public double IORead { get; set; }

        /// <summary>
        /// I/O Write (kb/s)
        /// </summary>
        public double IOWrite { get; set; }

        /// <summary>
        /// System CPU Load (%)
        /// </summary>
        public double SystemCpuLoad { get; set; }

        /// <summary>
        /// System RAM in Use (MB)
        /// </summary>
        public double SystemRamInUse { get; set; }

        /// <summary>
        /// System Global Disk Read (kb/s)
        /// </summary>
        public double SystemDiskRead { get; set; }

        /// <summary>
        /// System Global Disk Write (kb/s)
        /// </summary>
        public double SystemDiskWrite { get; set; }

        /// <summary>
        /// System GPU Core Load (%)
        /// </summary>
        public double SystemGpuLoad { get; set; }

        /// <summary>
        /// System GPU RAM in Use (MB)
        /// </summary>
        public double SystemGRamInUse { get; set; }

        /// <summary>
        /// System Network Out (kb/s)
        /// </summary>
        public double SystemNetworkOut { get; set; }

        /// <summary>
        /// System Network In (kb/s)
        /// </summary>
        public double SystemNetworkIn { get; set; }

        /// <summary>
        /// Returns a semicolon separated string with snapshot data
        /// </summary>
        /// <returns></returns>
        public string ToCsvString(int gRamSize = 0)
        {
            // Uses en-US number formatting so decimals always use '.', which keeps ';' the only
            // separator in every culture.
            NumberFormatInfo format = new CultureInfo("en-US", false).NumberFormat;
            // If the GPU memory size is known, the stored value is treated as a percentage. For
            // example, 4096 MB × 25 / 100 = 1024 MB. Otherwise the value is written as it is.
            double systemGRamInMBIfAvailable = gRamSize > 0 ? gRamSize * SystemGRamInUse / 100.0 : SystemGRamInUse;

            // The fields must stay in the same order as the header written in
            // FlushSnapshotsToCsvFile.
            return DateTime.ToString("yyyy-MM-dd HH:mm:ss") + ";" + CpuLoad.ToString("F2", format) + ";" + MemInUse.ToString("F2", format) + ";" + IORead.ToString("F2", format) + ";" + IOWrite.ToString("F2", format) + ";" + SystemCpuLoad.ToString("F2", format) + ";" + SystemRamInUse.ToString("F2", format) + ";" + SystemDiskRead.ToString("F2", format) + ";" + SystemDiskWrite.ToString("F2", format) + ";" + SystemGpuLoad.ToString("F2", format) + ";" + systemGRamInMBIfAvailable.ToString("F2", format) + ";" + SystemNetworkIn.ToString("F2", format) + ";" + SystemNetworkOut.ToString("F2", format);
        }
    }
}
