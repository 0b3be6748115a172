using System;
using System.IO;
using System.Threading;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Properties
{
    /// <summary>
    /// Names and folders shared by the client, its providers and the API. Every value is fixed at
    /// type initialisation, so static field initialisers of other classes may read them.
    /// </summary>
    public static class TouchpointAnalyticsClientConstants
    {
        /// <summary>
        /// Caption of the windows shown to the user.
        /// </summary>
        public const string ApplicationName = "IXVEVO Touchpoint Analytics Client";

        /// <summary>
        /// Install folder of the client program. Under Mono the program-files folder is empty,
        /// so the path is relative to the current directory.
        /// </summary>
        public static readonly string ProgramFilesFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "IXVEVO", "IXVEVO Touchpoint Analytics Client");

        /// <summary>
        /// File name of the client program inside <see cref="ProgramFilesFolder"/>.
        /// </summary>
        public const string ExeName = "TouchpointAnalyticsClient.exe";

        /// <summary>
        /// File name of the installer program inside <see cref="BaseExecutablePath"/>.
        /// </summary>
        public const string InstallerExeName = "TouchpointAnalyticsClientInstaller.exe";

        /// <summary>
        /// Folder holding the installed executables and assemblies.
        /// </summary>
        public static readonly string BaseExecutablePath = ProgramFilesFolder;

        /// <summary>
        /// Sub-folder of <see cref="BaseExecutablePath"/> scanned for provider assemblies.
        /// </summary>
        public const string DefaultProviderFolder = "Providers";

        /// <summary>
        /// Data root: JSON Files, Transfer Interface, History, Logs, settings and transfer.config.
        /// </summary>
        public static readonly string CommonDataFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IXVEVO", "IXVEVO Touchpoint Analytics Client");

        /// <summary>
        /// Provider history files, and the WindowsRunTime files written beside them.
        /// </summary>
        public static readonly string HistoryFolder = Path.Combine(CommonDataFolderPath, "History");

        /// <summary>
        /// Provider state files, one per provider type.
        /// </summary>
        public static readonly string ProviderStateFolder = Path.Combine(CommonDataFolderPath, "ProviderState");

        /// <summary>
        /// Records written by the monitors, collected into the next event file.
        /// </summary>
        public static readonly string MONITOR_HISTORY_FOLDER = Path.Combine(CommonDataFolderPath, "Monitor-History");

        /// <summary>
        /// Base of the upload queue folders (uploaded, retry-later, ...).
        /// </summary>
        public static readonly string TransferInterfaceFolder = Path.Combine(CommonDataFolderPath, "Transfer Interface");

        /// <summary>
        /// Folder of the most-recently-used proxy files.
        /// </summary>
        public static readonly string MRUFolderPath = Path.Combine(CommonDataFolderPath, "MRU");

        /// <summary>
        /// Lock file that marks a provider execution in progress.
        /// </summary>
        public static readonly string ProviderExecutionsFilePath = Path.Combine(CommonDataFolderPath, "ProviderExecutions.lock");

        /// <summary>
        /// MRU file-name part for compressed payloads.
        /// </summary>
        public const string CompressPayloadMRU = "CompressedPayload";

        /// <summary>
        /// MRU file-name part for plain payloads.
        /// </summary>
        public const string DefaultPayloadMRU = "DefaultPayload";

        private static readonly Mutex WindowsRunningAppsFileIOMutex = new Mutex(false, "TouchpointAnalyticsClient_WindowsRunningAppsFileIO");

        /// <summary>
        /// Takes the lock that guards the WindowsRunTime files.
        /// </summary>
        public static void GetWindowsRunningAppsFileIOMutex()
        {
            try
            {
                WindowsRunningAppsFileIOMutex.WaitOne();
            }
            catch (AbandonedMutexException)
            {
                // The previous owner ended without releasing it; the lock is ours now.
            }
        }

        /// <summary>
        /// Releases the lock taken by <see cref="GetWindowsRunningAppsFileIOMutex"/> on the same thread.
        /// </summary>
        public static void ReleaseWindowsRunningAppsFileIOMutex()
        {
            WindowsRunningAppsFileIOMutex.ReleaseMutex();
        }
    }
}
