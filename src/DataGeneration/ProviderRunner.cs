/*
 * Runs a set of data providers once, each on its own background thread with a time limit, and
 * turns what they produce into encrypted JSON event files. Run builds and records the unit
 * description, sorts providers into four groups by name, and runs the groups one after another
 * with limits of 3, 5, 60 and 15 minutes. It then records a status data class with process
 * performance figures and flushes. The nested collector is shared by all provider threads: it
 * numbers each data class per type and keeps per-provider lists for history. When its publish
 * buffer passes an estimated size, it hands a copy to a new serializing thread that adds monitor
 * and non-provider data, encrypts and writes a file. Flush serializes the rest and joins every
 * serializing thread, so Run returns only after they finish.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using IXVEVO.TouchpointAnalyticsClient.API.History;
using IXVEVO.TouchpointAnalyticsClient.API.Performance;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Json;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using log4net;
using System.Text;
using IXVEVO.TouchpointAnalyticsClient.API.Providers;
using IXVEVO.TouchpointAnalyticsClient.API.Providers.HPApps;
using IXVEVO.TouchpointAnalyticsClient.API.Providers.HPApps.Meta;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.MonitorsV2;

namespace IXVEVO.TouchpointAnalyticsClient.API.DataGeneration
{
	public class ProviderRunner
	{
	private int _maxConcurrentProviders = 1;
	/// <summary>
	/// Default of 10,485,760 bytes. It is passed to the collector and to the Unit and Status
	/// history files.
	/// </summary>
	private int _maxHistoryFileSize = 10 * 1024 * 1024;

	/// <summary>
	/// Optional hook that Run applies to the unit after BuildUnit has compared it with history and
	/// appended it. Serialized events therefore carry the transformed unit.
	/// </summary>
	public IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces.IUnitTransformer UnitTransformer {
		private get;
		set;
	}

	public int MaxConcurrentProviders {
		get { return _maxConcurrentProviders; }
		set { _maxConcurrentProviders = value; }
	}

	public int MaxHistoryFileSize {
		get { return _maxHistoryFileSize; }
		set {
			LOG.DebugFormat("Setting MaxHistoryFileSize to {0}", value);
			_maxHistoryFileSize = value;
		}
	}

	private static readonly ILog LOG = LogManager.GetLogger(typeof(ProviderRunner));
	private readonly IXVEVO.TouchpointAnalyticsClient.API.Providers.IProviderLoader _providerLoader;

	/// <summary>
	/// Set by Run and read by every serializing thread when it builds an event.
	/// </summary>
	private Unit _unit;
	private DataClassCollector _collector;
	/// <summary>
	/// One summary line per provider, appended from provider threads under a lock and joined into
	/// the final event log entry.
	/// </summary>
	private readonly List<string> _providerResult = new List<string>();
	static readonly string HISTORY_FORMAT = TouchpointAnalyticsClientConstants.HistoryFolder + "\\{1}.json";

	/// <summary>
	/// Names are matched case-insensitively. A name found in more than one list goes to the first
	/// match in this order: most intensive, intensive, events.
	/// </summary>
	private readonly string[] _resourceIntensiveProviders = new[] {"Battery"};
	private readonly string[] _mostResourceIntensiveProviders = new[] {"WindowsProcesses", "StorageUsage", "InstalledApplications", "HPBios", "WindowsUpdates"} ;
	private readonly string[] _windowsEventsProvider = new[] { "WindowsEvents" };

	public ProviderRunner(IXVEVO.TouchpointAnalyticsClient.API.Providers.IProviderLoader customProviderLoader) {
		_providerLoader = customProviderLoader;
	}

	public ProviderRunner() : this(new IXVEVO.TouchpointAnalyticsClient.API.Providers.DefaultProviderLoader()) {
	}

	public List<FileInfo> Run() {
		// The unit is built before the collector because serializing threads read _unit for every
		// event.
		_unit = BuildUnit();
		if (UnitTransformer != null) {
			UnitTransformer.Transform(_unit);
		}

		// A fresh collector per call, so counters, buffers and the file list do not carry over
		// between runs.
		_collector = new DataClassCollector(this, _maxHistoryFileSize);
		var providerStateDirectory = new DirectoryInfo(TouchpointAnalyticsClientConstants.ProviderStateFolder);
		providerStateDirectory.Create();

		var providers = _providerLoader.LoadProviders();
		var mostResourceIntensiveProviderList = new List<Commons.Provider>();
		var intensiveProviderList = new List<Commons.Provider>();
		var providerList = new List<Commons.Provider>();
		var eventIntensiveProviderList = new List<Commons.Provider>();
		DateTime startTimeInUtc = DateTime.UtcNow;
		// Samples this process for the whole provider phase; the figures end up in the status data
		// class.
		var performanceCounter = new ProcessPerformanceCounter(Process.GetCurrentProcess().ProcessName);
		performanceCounter.StartCollecting();

		// Only logs the names; providers are not changed.
		GetScheduledProvidersName(providers);
		providers.ForEach((provider) =>
		{
			if(_mostResourceIntensiveProviders.Contains(provider.Name, StringComparer.OrdinalIgnoreCase))
			{
				mostResourceIntensiveProviderList.Add(provider);
			}else if (_resourceIntensiveProviders.Contains(provider.Name, StringComparer.OrdinalIgnoreCase))
			{
				intensiveProviderList.Add(provider);
			}else if(_windowsEventsProvider.Contains(provider.Name, StringComparer.OrdinalIgnoreCase))
            {
				eventIntensiveProviderList.Add(provider);
			}
			else
			{
				providerList.Add(provider);
			}
		});

		// The limit applies to each provider, not to the group. Four general providers can take up
		// to 12 minutes in total.
		ProcessProviders(providerList, TimeSpan.FromMinutes(3));
		ProcessProviders(intensiveProviderList, TimeSpan.FromMinutes(5));
		ProcessProviders(mostResourceIntensiveProviderList, TimeSpan.FromMinutes(60));
		ProcessProviders(eventIntensiveProviderList, TimeSpan.FromMinutes(15));

		var totalTimeSpent = DateTime.UtcNow - startTimeInUtc;
		performanceCounter.StopCollecting();

		// TotalDataClasses counts only classes passed through Collect. The status class added
		// later is not included.
		EventLogUtils.WriteEntryInEvents(
			String.Format("Providers finished running. {0} total new dataclasses:\n{1}",
						_collector.TotalDataClasses,
						string.Join("\n", _providerResult.ToArray())),
				EventLogEntryType.Information, WindowsEventCodes.ProviderRunnerFinished);

		// Must run before Flush so the status class lands in the last buffer that Flush
		// serializes.
		CollectStatus(performanceCounter, providers.Count, totalTimeSpent);
		_collector.Flush();
		// Read after Flush has joined the serializing threads, so all successful writes are
		// listed.
		return _collector.SerializedFiles;
	}

	/// <summary>
	/// Builds a comma-separated name list and skips null entries, so A, null, B logs "A,B".
	/// </summary>
	private void GetScheduledProvidersName(List<Commons.Provider> providers)
	{
		if (providers != null && providers.Count > 0)
		{
			StringBuilder providersName = new StringBuilder();
			foreach (Commons.Provider item in providers ?? Enumerable.Empty<Commons.Provider>())
			{
				if (item != null)
				{
					// A comma is added only once the builder is non-empty. If the first name is
					// empty, the next name gets no leading comma.
					if (!string.IsNullOrEmpty(providersName.ToString()))
					{
						providersName.Append(",");
						providersName.Append(item.Name);
					}
					else
					{
						providersName.Append(item.Name);
					}
				}
			}
			LOG.Info("Scheduled providers: " + Convert.ToString(providersName));
		}
		else
		{
			LOG.Warn("No Scheduled Provider(s) Found.");
		}
	}

	/// <summary>
	/// Runs providers one at a time: the caller blocks on Join for up to waitTime. On timeout the
	/// worker is aborted, which raises ThreadAbortException inside it. Background threads do not
	/// keep the process alive.
	/// </summary>
	private void ProcessProviders(List<Commons.Provider> providers, TimeSpan waitTime)
	{
		foreach (var provider in providers)
		{
			try
			{
				var workerAsync = new Thread(QueryProviderDelegate);
				workerAsync.IsBackground = true;
				workerAsync.Name = provider.Name;
				workerAsync.Start(provider);
				if (!workerAsync.Join(waitTime))
				{
					workerAsync.Abort();
				}
			}
			catch (Exception e)
			{
				LOG.Warn("Error While proessing provider " + provider.Name, e);
				EventLogUtils.WriteEntryInEvents("Error While proessing provider " + provider.Name, EventLogEntryType.Error, provider.DefaultErrorCode, provider.Name, EventLogEntryType.Warning);
			}
		}
	}

	/// <summary>
	/// Builds a single status record. Folder sizes are converted from bytes to MiB as floats; for
	/// example, 5,242,880 bytes becomes 5.0.
	/// </summary>
	private void CollectStatus(ProcessPerformanceCounter performanceCounter, int providerCount, TimeSpan ellapsedTime) {
		string baseFolder = TouchpointAnalyticsClientConstants.CommonDataFolderPath;
		var statusDataClass = new StatusDataClass();
		statusDataClass.DateTime = DateTime.Now;
		// Fixed at 1 because this class bypasses Collect's per-type numbering.
		statusDataClass.Instance = 1;
		statusDataClass.AverageCpuUsage = performanceCounter.AverageCpuUsage;
		statusDataClass.AverageIORead = performanceCounter.AverageIORead;
		statusDataClass.AverageIOWrite = performanceCounter.AverageIOWrite;
		statusDataClass.ProgramDataFolderSize = FileSystemUtils.FolderSize(new DirectoryInfo(baseFolder)) / 1024f / 1024f;
		statusDataClass.TransferInterfaceFolderSize = FileSystemUtils.FolderSize(new DirectoryInfo(Path.Combine(baseFolder, "Transfer Interface"))) / 1024f / 1024f;
		statusDataClass.HistoryFolderSize = FileSystemUtils.FolderSize(new DirectoryInfo(Path.Combine(baseFolder, "History"))) / 1024f / 1024f;
		statusDataClass.LogsFolderSize = FileSystemUtils.FolderSize(new DirectoryInfo(Path.Combine(baseFolder, "Logs"))) / 1024f / 1024f;
		statusDataClass.ProvidersRun = providerCount;
		statusDataClass.ProvidersElapsedTime = (long) ellapsedTime.TotalMilliseconds;
		statusDataClass.PeakMemoryUsage = performanceCounter.PeakMemoryUsage;
		statusDataClass.AverageMemoryUsage = performanceCounter.AverageMemoryUsage;
		statusDataClass.PeakCpuUsage = performanceCounter.PeakCpuUsage;
		statusDataClass.PeakIORead = performanceCounter.PeakIORead;
		statusDataClass.PeakIOWrite = performanceCounter.PeakIOWrite;

		// Written straight to its own history file rather than through the collector's
		// per-provider lists.
		HistoryFile.FileForNameAndType("Status", typeof (StatusDataClass), _maxHistoryFileSize).AppendToFile(new List<StatusDataClass> {statusDataClass});
		// Added directly to the publish buffer, so it is not counted in TotalDataClasses and does
		// not trigger the size check.
		_collector.DataClassesCollected.Add(statusDataClass);
	}

	/// <summary>
	/// Thread entry point. It takes object because it is started as a parameterized thread. The
	/// runtime re-raises ThreadAbortException after this catch, so the thread still ends.
	/// </summary>
	private void QueryProviderDelegate(object providerObj) {
		var provider = (Commons.Provider) providerObj;

		try {
			ProcessProvider(provider);
		} catch (ThreadAbortException) {
			LOG.Warn("Provider " + provider.Name + " took too long to finish. Aborting.");
			EventLogUtils.WriteEntryInEvents("Provider " + provider.Name + " took too long to finish", EventLogEntryType.Error, WindowsEventCodes.ProviderTookTooLong, provider.Name, EventLogEntryType.Error);
		}
	}

	/// <summary>
	/// The provider must be registered with the collector before collecting, because Collect
	/// indexes both dictionaries without adding keys. State and history files are checked before
	/// the provider reads them; rejected files are deleted, so the provider starts without them.
	/// </summary>
	private void ProcessProvider(Commons.Provider provider) {
		LOG.InfoFormat("Querying provider {0} for new data classes...", provider.Name);

		try {
			_collector.InitializeProvider(provider);

			var providerStartTime = DateTime.UtcNow;
			var providerStateFile = FindStateFileForProvider(provider);

			LOG.DebugFormat("Checking if state file for provider {0} hasn't been tampered with...", provider.Name);
			// Passes the same FileInfo that is later wrapped for the provider. ValidateFileHash
			// refreshes it so a deletion is visible.
			ValidateFileHash(providerStateFile, WindowsEventCodes.StateFileHashChanged);

			LOG.DebugFormat("Checking if history files for provider {0} hasn't been tampered with...", provider.Name);
			// Apps providers keep one history file per app metadata entry, and each one is
			// checked.
			if (provider is HPAppsProvider) {
				(provider as HPAppsProvider).AppsMetadata.ForEach(metadata =>
					ValidateFileHash(
						HistoryFile.FileForNameAndType(metadata.HistoryFileName, typeof (HPAppsBaseDataClass)).BackingFile,
						WindowsEventCodes.HistoryFileChanged
					)
				);
			} else {
				ValidateFileHash(HistoryFile.FileForProvider(provider).BackingFile, WindowsEventCodes.HistoryFileChanged);
			}

			provider.CollectNewDataClasses(new ProviderStateFile(providerStateFile), _collector);

			var totalTimeSpent = (DateTime.UtcNow - providerStartTime);
			// Counts only the provider's declared DataClassType. Classes of other types it
			// collects are not included here.
			var providerDataClassCount = _collector.TotalNumberOfDataClassesOfType[provider.DataClassType];

			if (providerDataClassCount > 0) {
				LOG.InfoFormat("Provider {0} returned {1} new data classes in {2}ms.", provider.Name, providerDataClassCount, totalTimeSpent.TotalMilliseconds);
				lock (_providerResult) {
					// Plural suffix: 1 gives "dataclass" and 3 gives "dataclasses".
					_providerResult.Add(String.Format(" * {0}: {1} dataclass{2} in {3}ms", provider.Name, providerDataClassCount, providerDataClassCount>1?"es":"", (int) totalTimeSpent.TotalMilliseconds));
					provider.UploadedProviderInfo(providerDataClassCount);
				}
			} else {
				LOG.InfoFormat("Provider {0} returned no new data classes.", provider.Name);
				lock (_providerResult) _providerResult.Add(String.Format(" * {0}: no new dataclass in {1}ms", provider.Name, (int) totalTimeSpent.TotalMilliseconds));
			}
		} catch (Exception exception) {
			//catch-all, providers should do their own checks but this is our last chance to prevent a crash
			LOG.WarnFormat("Provider {0} threw an exception: {1}", provider.Name, exception);
			EventLogUtils.WriteEntryInEvents(string.Format("Providers {0} threw an exception: {1}", provider.Name, exception.ToString()), EventLogEntryType.Error, provider.DefaultErrorCode);
		}
	}

	/// <summary>
	/// A missing file is left alone and a matching hash keeps the file. A Modified result logs a
	/// security warning, and any other result logs at info level. Both then delete the file.
	/// </summary>
	private void ValidateFileHash(FileInfo file, WindowsEventCodes errorCode)
	{
		file.Refresh();
		if (!file.Exists)
			return;

		var result = HashStore.Instance.Validate(file.FullName);

		LOG.DebugFormat("Hash validation for {0} is {1}", file.FullName, result);

		if (result != HashStore.HashMatchingResult.Match)
		{
			if (result == HashStore.HashMatchingResult.Modified)
			{
				var message = String.Format("-- SECURITY WARNING -- File '{0}' has been tampered with! It will be deleted.", file.FullName);
				LOG.WarnFormat(message);
				EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Warning, errorCode);
			}
			else {
				LOG.InfoFormat("File '{0}' state is unknown, deleting it to avoid data injection", file.FullName);
			}
			if (file.Exists) {
				file.Delete();
			}
			// Refreshes the caller's FileInfo so Exists reads false after deletion.
			file.Refresh();
		}
	}

	/// <summary>
	/// Named after the provider's runtime type, so two instances of the same class share one state
	/// file.
	/// </summary>
	private FileInfo FindStateFileForProvider(Commons.Provider provider) {
		var file = new FileInfo(Path.Combine(TouchpointAnalyticsClientConstants.ProviderStateFolder, provider.GetType().FullName + ".dat"));
		if (!file.Directory.Exists) file.Directory.Create();
		return file;
	}

	/// <summary>
	/// The unit is returned whether or not consent exists. History is touched only with consent,
	/// and an entry is appended only when history is empty or the last stored unit is not Equal.
	/// Repeated runs on an unchanged unit add nothing.
	/// </summary>
	private Unit BuildUnit() {
		var unit = Unit.CreateDefault();

		if(OwnerShipUtils.GetProviderHasConsent(typeof(Unit).Name))
        {
			var unitHistory = HistoryFile.FileForNameAndType("Unit", typeof(Unit), _maxHistoryFileSize);
			unitHistory.LoadFromFile(false);
			if (unitHistory.DeserealizedList.Count == 0)
			{
				unitHistory.AppendToFile(new List<Unit> { unit });
			}
			else if (!((Unit)unitHistory.DeserealizedList[unitHistory.DeserealizedList.Count - 1]).Equals(unit))
			{
				unitHistory.AppendToFile(new List<Unit> { unit });
			}
		}
		return unit;
	}

	/// <summary>
	/// Given to providers as their sink. Provider threads and serializing threads share it, and
	/// each collection is guarded by locking on that collection.
	/// </summary>
	private class DataClassCollector : IDataClassCollector
	{
		private readonly ProviderRunner      _runner;
		private readonly int                 _maxHistoryFileSize;
		private readonly List<Thread>        _serializingThreads = new List<Thread>();

		private const int AVERAGE_BYTES_PER_EVENT = 450 + 15; // estimated average event string + encryption constant
		/// <summary>
		/// 2 MiB. With 465 bytes per class, the publish buffer is serialized at 4,060 classes
		/// (4,060 × 465 = 1,887,900 &gt; 1,887,436.8). A provider's history list is appended at
		/// 2,256 classes (2,256 × 465 = 1,049,040 &gt; 1,048,576).
		/// </summary>
		private const int MAX_FILE_SIZE = 2 * 1024 * 1024;

		/// <summary>
		/// Per-type counter that also supplies Instance numbers. InitializeProvider resets the
		/// provider's type to 0.
		/// </summary>
		public Dictionary<Type, int> TotalNumberOfDataClassesOfType { get; private set; }
		/// <summary>
		/// Classes waiting to be appended to history. A list is cleared only when it is handed to a
		/// history write.
		/// </summary>
		public Dictionary<Commons.Provider, List<DataClass>> DataClassesOfProvider { get; private set; }
		/// <summary>
		/// Publish buffer, copied and cleared each time it passes the size threshold.
		/// </summary>
		public List<DataClass> DataClassesCollected { get; private set; }
		public List<FileInfo> SerializedFiles { get; private set; }

		public long TotalDataClasses {
			get { return _totalDataClasses; }
		}

		/// <summary>
		/// Incremented with Interlocked because several provider threads collect at once.
		/// </summary>
		private long _totalDataClasses = 0;
		/// <summary>
		/// File name suffix, incremented under lock(this).
		/// </summary>
		private int _fileCount = 0;

		/// <summary>
		/// Files written outside the providers that are drained into every serialized event. The
		/// last two entries take a mutex around their file access. This list is static, so all
		/// collector instances share it.
		/// </summary>
		private static List<NonProviderInfo> NonProvidersInfo = new List<NonProviderInfo>() {
			new NonProviderInfo { FileName = "MonitorGroup_*.json", FolderPath = TouchpointAnalyticsClientConstants.MONITOR_HISTORY_FOLDER},
			new NonProviderInfo { FileName = "SystemMonitor_*.json", FolderPath = TouchpointAnalyticsClientConstants.MONITOR_HISTORY_FOLDER},
			new NonProviderInfo { FileName = "ThermalMonitor_*.json", FolderPath = TouchpointAnalyticsClientConstants.MONITOR_HISTORY_FOLDER},
			new NonProviderInfo { FileName = "GraphicsMonitor_*.json", FolderPath = TouchpointAnalyticsClientConstants.MONITOR_HISTORY_FOLDER},
			new NonProviderInfo { FileName = "WindowsProcessMonitor_*.json", FolderPath = TouchpointAnalyticsClientConstants.MONITOR_HISTORY_FOLDER},
			new NonProviderInfo { FileName = "WindowsRunTime.json", FolderPath = TouchpointAnalyticsClientConstants.HistoryFolder, SetMutexFunction = TouchpointAnalyticsClientConstants.GetWindowsRunningAppsFileIOMutex, ReleaseMutexFunction = TouchpointAnalyticsClientConstants.ReleaseWindowsRunningAppsFileIOMutex},
			new NonProviderInfo { FileName = "WindowsAppRunTime.json", FolderPath = TouchpointAnalyticsClientConstants.HistoryFolder, SetMutexFunction = TouchpointAnalyticsClientConstants.GetWindowsRunningAppsFileIOMutex, ReleaseMutexFunction = TouchpointAnalyticsClientConstants.ReleaseWindowsRunningAppsFileIOMutex}
			// Any new monitors or providers which writes data apart from provider through ITemporaryDataWriter it needs to be added here or else reference will be null and it will throw exeception.
		};

		public DataClassCollector(ProviderRunner runner, int maxHistoryFileSize) {
			DataClassesOfProvider = new Dictionary<Commons.Provider, List<DataClass>>();
			TotalNumberOfDataClassesOfType = new Dictionary<Type, int>();
			DataClassesCollected = new List<DataClass>();
			SerializedFiles = new List<FileInfo>();
			_runner = runner;
			_maxHistoryFileSize = maxHistoryFileSize;
		}

		/// <summary>
		/// Numbering is per type and starts at 1 after InitializeProvider; the third class of a
		/// type gets Instance 3. A type or provider that was never initialized makes the indexer
		/// throw KeyNotFoundException. With canPublish false, the class goes only to history.
		/// </summary>
		public void Collect<T>(Commons.Provider provider, T dataClass, bool canPublish = true) where T : DataClass {
			List<DataClass> serializeList = null;

			Interlocked.Increment(ref _totalDataClasses);
			lock (TotalNumberOfDataClassesOfType) {
				var type = dataClass.GetType();
				var currentInstance = TotalNumberOfDataClassesOfType[type] + 1;
				TotalNumberOfDataClassesOfType[type] = currentInstance;
				dataClass.Instance = currentInstance;
			}
			lock (DataClassesOfProvider) {
				DataClassesOfProvider[provider].Add(dataClass);
			}

			if (canPublish) {
				lock (DataClassesCollected) {
					DataClassesCollected.Add(dataClass);
					if (DataClassesCollected.Count * AVERAGE_BYTES_PER_EVENT > (MAX_FILE_SIZE * 0.9)) {
						// The copy is taken and the buffer cleared under the lock, so concurrent
						// callers continue into an empty buffer.
						serializeList = new List<DataClass>(DataClassesCollected);
						DataClassesCollected.Clear();
					}
				}
			}
			// Serialization is started outside the lock. It only starts a thread, so the calling
			// provider is not held up by file work.
			if (serializeList != null) {
				SerializeListToFile(serializeList);
			}
		}

		/// <summary>
		/// PopAll drains each monitor's cache, so every file gets only the monitor data gathered
		/// since the previous serialization. Instance restarts at 1 for each monitor.
		/// </summary>
		private List<MonitorDataClass> GetMonitorV2DataClasses() {
			var monitorV2Loader = new MonitorV2Loader();

			var allMonitors = monitorV2Loader.LoadClasses();
			return allMonitors.Select(MonitorCache.ForMonitor)
							 .SelectMany(cache =>
							 {
								 var instance = 0;
								 return cache.PopAll()
											 .Select(dataclass =>
											 {
												 dataclass.Instance = ++instance;
												 return dataclass;
											 });
							 }).ToList();
		}

		/// <summary>
		/// A null list becomes empty. The thread is registered under a lock so Flush can join it.
		/// Inside, a failed file write is rethrown to the outer catch, and the history update is
		/// then skipped.
		/// </summary>
		private void SerializeListToFile(List<DataClass> fullList, bool forceHistoryUpdate = false)
		{
			if (fullList == null)
			{
				fullList = new List<DataClass>();
			}

			var serializingThread = new Thread(() => {
				try
				{
					var e = new Commons.Objects.Event { DataClasses = fullList, Unit = _runner._unit };
					// AddRange appends monitor data to the very list passed in.
					e.DataClasses.AddRange(GetMonitorV2DataClasses());

					var content = JsonConvert.SerializeObject (e, Formatting.Indented, new JsonSerializerSettings {NullValueHandling = NullValueHandling.Ignore});
                    content = AppendNonProviderData(content);
					// The whole JSON text, including the merged non-provider data, is encrypted
					// before it is written.
					content = CryptoUtils.EncryptString(content);

					FileInfo file;
					try
					{
						lock (this) {
							// The running count under lock keeps names distinct when two threads
							// share a timestamp, for example ..._1.json and ..._2.json.
							file = new FileInfo(string.Format("{0}/JSON Files/TouchpointAnalyticsClient_{1}_{2}.json", TouchpointAnalyticsClientConstants.CommonDataFolderPath, TimeUtils.UtcNowTimestamp(), ++_fileCount));
						}

						LOG.InfoFormat("Serializing to file {0}", file.FullName);
						file.Directory.Create();
						File.WriteAllText(file.FullName, content);
						lock(SerializedFiles)
							SerializedFiles.Add(file);
					}
					catch(Exception serializeException)
					{
						LOG.Error("Unable to serialize content to disk. Reason: " + serializeException.Message);
						throw;
					}

					try
					{
						lock (DataClassesOfProvider)
						{

							foreach (var entry in DataClassesOfProvider)
							{
								List<DataClass> dataClassListForProvider = null;

								// Flush forces every pending list through. Otherwise only lists
								// past half of MAX_FILE_SIZE by estimate are moved.
								if (forceHistoryUpdate || (entry.Value.Count * AVERAGE_BYTES_PER_EVENT > MAX_FILE_SIZE / 2))
								{
									dataClassListForProvider = new List<DataClass>(entry.Value);
									entry.Value.Clear();
								}
								if (dataClassListForProvider != null && dataClassListForProvider.Count > 0)
								{
									LOG.InfoFormat("Updating history for provider {0}", entry.Key.Name);
									if (entry.Key is HPAppsProvider)
									{
										// Groups classes by app. An app with no entries gets an
										// empty list, because the lookup returns an empty sequence
										// for a missing key.
										var dataClassesByApp = dataClassListForProvider.ToLookup(dc => (dc as HPAppsBaseDataClass).AppName, dc => dc);
										(entry.Key as HPAppsProvider).AppsMetadata.ForEach(metadata => {
											HistoryFile.FileForNameAndType(metadata.HistoryFileName, typeof(HPAppsBaseDataClass)).AppendToFile(dataClassesByApp[metadata.AppName].ToList<DataClass>());
										});
									}
									else
									{
										HistoryFile.FileForProvider(entry.Key, _maxHistoryFileSize).AppendToFile(dataClassListForProvider);
									}
								}
							}
						}
					} catch (IOException ex)
					{
						LOG.Warn(ex.Message);
					}

				} catch(Exception e) {
					LOG.Error (e);
				}
			});

			lock(_serializingThreads) _serializingThreads.Add(serializingThread);

			serializingThread.IsBackground = true;
			serializingThread.Start ();
		}

        /// <summary>
        /// Rebuilds the serialized event with only the "unit" and "events" properties, and appends
        /// non-provider tokens to the events. If there are no events at all, it throws, so no file
        /// is written. Any other failure falls back to the content without non-provider data.
        /// </summary>
        private string AppendNonProviderData(string content)
        {
			string result = string.Empty;
            try
            {
				JObject rootJson = JObject.Parse(content);
				JToken unitJToken = rootJson.SelectToken("unit");
				List<JToken> eventDataList = JArray.Parse(Convert.ToString(rootJson.SelectToken("events"))).Select(item => JToken.Parse(Convert.ToString(item))).ToList();
				List<JToken> nonProviderData = AppendNonProviderData();
				if (nonProviderData != null && nonProviderData.Count > 0)
				{
					eventDataList.AddRange(nonProviderData);
				}
				if (eventDataList == null || eventDataList.Count == 0)
				{
					throw new Exception("No Event Data found.");
				}
				JObject jsonObj = new JObject();
				jsonObj.Add("unit", unitJToken);
				jsonObj.Add("events", JToken.FromObject(eventDataList));
                result = Convert.ToString(jsonObj);
			}
			catch (Exception e)
            {
				if (e.Message.Equals("No Event Data found."))
                {
					throw e;
                }
                else
                {
						LOG.Error("Unable to get data Append-NonProvider data so only sending Core-Provider data.");
						result = content;
                }
            }
            return result;
        }

        /// <summary>
        /// Takes each entry's mutex, reads and optionally decrypts each file, parses it into
        /// tokens, and deletes the file. A file that fails to read or parse is logged and left in
        /// place, because the delete comes after the parse.
        /// </summary>
        private List<JToken> AppendNonProviderData()
        {
			var result = new List<JToken>();
			foreach (var nonProvider in NonProvidersInfo)
            {
                try
                {
                    //lock it
                    nonProvider.SetMutex();
                    foreach (string file in nonProvider.GetFiles() ?? Enumerable.Empty<string>())
					{
                        try
                        {
							FileInfo fileInfo = new FileInfo(file);
							if (fileInfo.Exists)
							{
                                var content = FileSystemUtils.ReadLine(file);
                                if (nonProvider.FileEncrypted)
                                {
                                    content = CryptoUtils.DecryptString(content);
                                }
								if (!string.IsNullOrEmpty(content))
								{
									if (fileInfo.Name.Equals("WindowsRunTime.json"))
									{
										result.AddRange(TouchpointAnalyticsClientJsonConverter.ParseJTokenList("7.50", content, "ClassID"));								
									}
									else
										result.AddRange(JsonConvert.DeserializeObject<List<Newtonsoft.Json.Linq.JToken>>(content));
								}
								// Deleted even when empty, so each file's data is handed off once.
								fileInfo.Delete();
							}
						}
                        catch (Exception e)	
                        {
							LOG.Error("Unable to read non-provider file " + file + ": " + e.Message);
                        }
                    }
					//release it
					nonProvider.ReleaseMutex();
				}
                catch (Exception ex)
                {
				    LOG.Debug(ex);	            
                }
			}
			if(result != null && result.Count > 0)
            {
				// Removes tokens that are deeply equal, including duplicates across different
				// files.
				result = result.Distinct(JToken.EqualityComparer).ToList();
			}
			return result;
		}

		/// <summary>
		/// Serializes the remaining buffer with a forced history update. When the buffer is empty,
		/// no forced update runs and pending history lists stay where they are. The join includes
		/// the thread just started.
		/// </summary>
		public void Flush() {
			if (DataClassesCollected.Count > 0 ) {
				SerializeListToFile(DataClassesCollected, true);
			}

			// wait for remaining threads to serialize and save files.
			_serializingThreads.ForEach(thread => thread.Join());
		}

		/// <summary>
		/// Re-initializing a provider discards its pending history entries. Providers that share a
		/// DataClassType also restart that type's numbering.
		/// </summary>
		public void InitializeProvider(Commons.Provider provider) {
			lock (DataClassesOfProvider) {
				DataClassesOfProvider[provider] = new List<DataClass>();
			}
			lock (TotalNumberOfDataClassesOfType) {
				TotalNumberOfDataClassesOfType[provider.DataClassType] = 0;
			}
		}
	}
}
}
