using System;
using System.Diagnostics;
using System.Threading;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;

namespace IXVEVO.TouchpointAnalyticsClient.API.Performance
{
    /// <summary>
    /// Class used to measure CPU, I/O and memory of a computer process.
    /// 
    /// Example use:
    /// ProcessPerformanceCounter processCounter = new ProcessPerformanceCounter("myProcess", 500);
    /// 
    /// processCounter.StartCollecting();
    /// 
    /// // Let it do its thing...
    /// 
    /// Console.WriteLine("I/O Read speed: {0} MB/s", processCounter.CurrentIORead);
    /// Console.WriteLine("I/O Write speed: {0} MB/s", processCounter.CurrentIOWrite);
    /// Console.WriteLine("Average Memory usage: {0} MB", processCounter.AverageMemoryUsage);
    /// 
    /// processCounter.StopCollecting();
    /// 
    /// </summary>
    public class ProcessPerformanceCounter
    {
        #region Log

        // ReSharper disable InconsistentNaming
        private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(ProcessPerformanceCounter));
        // ReSharper restore InconsistentNaming
        #endregion


        /// <summary>
        /// Default sample interval in milliseconds
        /// </summary>
        public const long DEFAULT_SAMPLE_INTERVAL = 1000;

        private readonly string _process;
        private PerformanceCounter _cpuCounter;
        private PerformanceCounter _ioReadCounter;
        private PerformanceCounter _ioWriteCounter;
        private PerformanceCounter _memoryCounter;
        private PerformanceCounter _memoryPeakCounter;
        private Timer _samplerTimer;
        private Timer _processFinderTimer;
        private readonly object _processFinderLock = new object();
        private long _sampleInterval;
        
        private double _currentCpu;
        private double _totalCpu;
        private double _peakCpu;

        private double _currentMemory;
        private double _totalMemory;
        private double _peakMemory;

        private double _currentIoRead;
        private double _totalIoRead;
        private double _peakIoRead;

        private double _currentIoWrite;
        private double _totalIoWrite;
        private double _peakIoWrite;

        private long _tickCounter;

        /// <summary>
        /// Every public reading returns null until the counters have been created and primed, and
        /// again after the process exits or a read fails.
        /// </summary>
        private bool _processCountersOk = false;

        private Process[] _processesFound;

        /// <summary>
        /// Constructor for the class
        /// </summary>
        /// <param name="processName">The name of the process to measure</param>
        /// <param name="sampleInterval">The sample interval in milliseconds</param>
        public ProcessPerformanceCounter(string processName, long sampleInterval = DEFAULT_SAMPLE_INTERVAL)
        {
            this._process = processName;
            this._sampleInterval = sampleInterval;
            this._processesFound = new Process[0];
        }

        /// <summary>
        /// Current CPU usage of the process
        /// </summary>
        public double? CurrentCpuUsage
        {
            get
            {
                if (!_processCountersOk)
                {
                    return null;
                }
                return _currentCpu;
            }
        }

        /// <summary>
        /// Current I/O read speed in MB/s
        /// </summary>
        public double? CurrentIORead
        {
            get
            {
                if (!_processCountersOk)
                {
                    return null;
                }
                return _currentIoRead / 1024 / 1024;
            }
        }

        /// <summary>
        /// Current I/O write speed in MB/s
        /// </summary>
        public double? CurrentIOWrite
        {
            get
            {
                if (!_processCountersOk)
                {
                    return null;
                }
                return _currentIoWrite / 1024 / 1024;
            }
        }

        /// <summary>
        /// Current memory usage in MB
        /// </summary>
        public double? CurrentMemoryUsage
        {
            get
            {
                if (!_processCountersOk)
                {
                    return null;
                }
                return _currentMemory / 1024 / 1024;
            }
        }

        /// <summary>
        /// Average CPU usage, calculated over the time from process found to stop
        /// </summary>
        public double? AverageCpuUsage
        {
            get
            {
                if (!_processCountersOk)
                {
                    return null;
                }
                // The totals are sums over ticks, so dividing by the tick count gives the mean.
                // Zero ticks is treated as one to avoid dividing by zero. Ticks are counted even
                // when no read happens, so the average can be lower than the true mean.
                return _totalCpu / (_tickCounter == 0 ? 1 : _tickCounter);
            }
        }

        /// <summary>
        /// Average I/O read speed in MB/s, calculated over the time from process found to stop
        /// </summary>
        public double? AverageIORead
        {
            get
            {
                if (!_processCountersOk)
                {
                    return null;
                }
                return _totalIoRead / (_tickCounter == 0 ? 1 : _tickCounter) / 1024 / 1024;
            }
        }

        /// <summary>
        /// Average I/O write speed in MB/s, calculated over the time from process found to stop
        /// </summary>
        public double? AverageIOWrite
        {
            get
            {
                if (!_processCountersOk)
                {
                    return null;
                }
                return _totalIoWrite / (_tickCounter == 0 ? 1 : _tickCounter) / 1024 / 1024;
            }
        }

        /// <summary>
        /// Average memory usage in MB, calculated over the time from process found to stop
        /// </summary>
        public double? AverageMemoryUsage
        {
            get
            {
                if (!_processCountersOk)
                {
                    return null;
                }
                return _totalMemory / (_tickCounter == 0 ? 1 : _tickCounter) / 1024 / 1024;
            }
        }

        /// <summary>
        /// The peak (maximum) memory usage of the process in MB
        /// </summary>
        public double? PeakMemoryUsage
        {
            get
            {
                if (!_processCountersOk)
                {
                    return null;
                }
                return _peakMemory / 1024 / 1024;
            }
        }

        /// <summary>
        /// The peak (maximum) CPU usage of the process
        /// </summary>
        public double? PeakCpuUsage
        {
            get
            {
                if (!_processCountersOk)
                {
                    return null;
                }
                return _peakCpu;
            }
        }

        /// <summary>
        /// The peak (maximum) I/O read speed of the process in MB/s
        /// </summary>
        public double? PeakIORead
        {
            get
            {
                if (!_processCountersOk)
                {
                    return null;
                }
                return _peakIoRead / 1024 / 1024;
            }
        }

        /// <summary>
        /// The peak (maximum) I/O write speed of the process in MB/s
        /// </summary>
        public double? PeakIOWrite
        {
            get
            {
                if (!_processCountersOk)
                {
                    return null;
                }
                return _peakIoWrite / 1024 / 1024;
            }
        }

        /// <summary>
        /// Starts collecting process performance
        /// </summary>
        public void StartCollecting()
        {
            // Checks for the process every sample interval, starting at once. Sampling starts only
            // after the process is found.
            _processFinderTimer = new Timer(this.ProcessFinder, null, 0, _sampleInterval);
        }

        /// <summary>
        /// Stops collecting process performance
        /// </summary>
        public void StopCollecting()
        {
            _processFinderTimer.Dispose();
            if (_samplerTimer != null)
            {
                _samplerTimer.Dispose();
            }
        }

        /// <summary>
        /// Finds processes that are of the specified process name.
        /// Starts the collector tick callback if the process is found.
        /// </summary>
        /// <param name="state"></param>
        private void ProcessFinder(object state)
        {
            // One lock for all runs, so runs that overlap take turns.
            lock (_processFinderLock)
            {
                Process[] newProcesses = null;
                try
                {
                    newProcesses = Process.GetProcessesByName(_process);
                    // On a change from no matching process to at least one, the counters are
                    // rebuilt, the totals are reset and sampling starts. While processes keep
                    // running, the counters are rebuilt only when they failed to prime or read.
                    if (_processesFound.Length == 0 && newProcesses.Length != 0)
                    {
                        UpdateCounterObjects();
                        _samplerTimer = new Timer(this.CollectorTick, null, 0, _sampleInterval);
                    }
                    else if (newProcesses.Length != 0 && !_processCountersOk)
                    {
                        UpdateCounterObjects();
                    }

                    // When the last matching process exits, sampling stops and the readings become
                    // null until the process appears again.
                    if (_processesFound.Length != 0 && newProcesses.Length == 0)
                    {
                        _processCountersOk = false;
                        _samplerTimer.Dispose();
                    }

                    _processesFound = (Process[])newProcesses.Clone();
                } 
                catch (Exception ex) {
                    LOG.Warn("Unable to get process performance counters", ex);
                    IXVEVO.TouchpointAnalyticsClient.Commons.Utils.EventLogUtils.WriteEntryInEvents("Error getting process performance counters", EventLogEntryType.Warning, WindowsEventCodes.WHILE_COLLECTING_PERFORMANCE_COUNTERS);
                    // Any error stops both timers. Collection does not resume on its own, and
                    // StartCollecting has to be called again.
                    if (_processFinderTimer != null) {
                        _processFinderTimer.Dispose();
                    }
                    if (_samplerTimer != null) {
                        _samplerTimer.Dispose();
                    }
                    _processCountersOk = false;
                }
            }
        }

        /// <summary>
        /// Fetches the current values for the counters
        /// </summary>
        private void CollectorTick(object stateInfo)
        {
            if (_processCountersOk)
            {
                try
                {
                    // "% Processor Time" can exceed 100 on machines with several cores, so
                    // dividing by the core count gives a 0–100 range. For example, 200 on 4 cores
                    // gives 50.
                    double cpu = _cpuCounter.NextValue() / Environment.ProcessorCount;
                    double ioR = _ioReadCounter.NextValue();
                    double ioW = _ioWriteCounter.NextValue();
                    double memory = _memoryCounter.NextValue();
                    double memoryP = _memoryPeakCounter.NextValue();

                    _currentCpu = cpu;
                    _currentIoRead = ioR;
                    _currentIoWrite = ioW;
                    _currentMemory = memory;

                    _totalCpu += cpu;
                    _totalIoRead += ioR;
                    _totalIoWrite += ioW;
                    _totalMemory += memory;

                    // The peak memory comes from the "Working Set Peak" counter, not from the
                    // largest working set sampled here.
                    _peakMemory = (memoryP > _peakMemory) ? memoryP : _peakMemory;

                    _peakCpu = (cpu > _peakCpu) ? cpu : _peakCpu;
                    _peakIoRead = (ioR > _peakIoRead) ? ioR : _peakIoRead;
                    _peakIoWrite = (ioW > _peakIoWrite) ? ioW : _peakIoWrite;
                }
                catch (InvalidOperationException)
                {
                    // If the counter's process instance has gone, later ticks stop reading until
                    // ProcessFinder rebuilds the counters.
                    _processCountersOk = false;
                }
            }
            _tickCounter++;
        }


        /// <summary>
        /// Locates the performance counters for the process and tries to fetch it
        /// </summary>
        /// <returns></returns>
        private void UpdateCounterObjects()
        {
            try
            {
                foreach (var counter in new[] { _cpuCounter, _ioReadCounter, _ioWriteCounter, _memoryCounter, _memoryPeakCounter })
                {
                    counter?.Dispose();
                }
                // Counters are bound to the process name as the instance name. When several
                // processes share that name, only one instance is measured.
                _cpuCounter = Commons.Utils.PerformanceCounterUtils.CreatePrefCounterInstance("Process", "% Processor Time", _process);
                _ioReadCounter = Commons.Utils.PerformanceCounterUtils.CreatePrefCounterInstance("Process", "IO Read Bytes/sec", _process);
                _ioWriteCounter = Commons.Utils.PerformanceCounterUtils.CreatePrefCounterInstance("Process", "IO Write Bytes/sec", _process);
                _memoryCounter = Commons.Utils.PerformanceCounterUtils.CreatePrefCounterInstance("Process", "Working Set", _process);
                _memoryPeakCounter = Commons.Utils.PerformanceCounterUtils.CreatePrefCounterInstance("Process", "Working Set Peak", _process);
            }
            catch (Exception ex)
            {
                LOG.Warn("Unable to update counter values for performance counters", ex);
            }

            // Clears the totals and peaks, so the averages cover only the time since the process
            // was last found.
            ResetCounters();

            try
            {
                // Rate counters need a first sample to compare against, and the first NextValue
                // call returns 0. This call primes them. Any failure here, including a counter
                // that was not created, leaves the readings null until ProcessFinder rebuilds
                // the counters.
                _cpuCounter.NextValue();
                _ioReadCounter.NextValue();
                _ioWriteCounter.NextValue();
                _memoryCounter.NextValue();
                _memoryPeakCounter.NextValue();
                _processCountersOk = true;
            }
            catch (Exception ex)
            {
                LOG.Warn("Unable to prime the performance counters", ex);
                _processCountersOk = false;
            }
        }

        /// <summary>
        /// Sets all internal process values to 0.
        /// </summary>
        public void ResetCounters()
        {
            _totalCpu = _totalIoRead = _totalIoWrite = _totalMemory = _peakMemory = _peakCpu = _peakIoRead = _peakIoWrite = _tickCounter = 0;
        }
    }
}
