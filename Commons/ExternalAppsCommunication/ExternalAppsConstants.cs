using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication
{
    /// <summary>
    /// Folders shared with the external apps whose data the HPApps provider collects; each holds
    /// one sub-folder per app.
    /// </summary>
    public static class ExternalAppsConstants
    {
        internal static readonly string BASE_FOLDER = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "ExternalApps");

        /// <summary>
        /// The apps' encrypted data-class definitions.
        /// </summary>
        public static readonly string METADATA_BASE_FOLDER = Path.Combine(BASE_FOLDER, "Metadata");

        /// <summary>
        /// The apps' encrypted data files, waiting to be collected.
        /// </summary>
        public static readonly string DATACLASS_BASE_FOLDER = Path.Combine(BASE_FOLDER, "DataClasses");

        /// <summary>
        /// Copies of the collected data files, kept in test mode.
        /// </summary>
        public static readonly string BACKUP_BASE_FOLDER = Path.Combine(BASE_FOLDER, "Backup");
    }
}
