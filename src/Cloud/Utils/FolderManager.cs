namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils
{
    using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
    using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
    using log4net;
    using System;
    using System.IO;

    /// <summary>
    /// A helper to abstract the folder structures git TouchpointAnalyticsClient uses to store its data
    /// </summary>
    public class FolderManager
    {
        // Base sub-folders
        public static readonly string FOLDER_UPLOADED = "uploaded";
        public static readonly string FOLDER_RETRY_LATER = "retry-later";
        public static readonly string FOLDER_RETRY_MONITOR_LATER = "retry-monitor-later";
        public static readonly string FOLDER_SIZE_EXCEEDED = "size-exceeded";
        public static readonly string FOLDER_MALFORMED = "malformed";
        public static readonly string FOLDER_LOGS = "logs";

        // Generic Baseline
        private const float DEFAULT_BACKLOG_SIZE = 500; // 500MB

        // Invoker-Specific subfolders
        private const string INVOKER_APPLICATION_FOLDER_FORMAT = "{0}_{1}";

        // Date format in the upload backlog files
        private const string DATE_FORMAT = "yyyy-MM-dd-HH-mm-ss-ff";

        // Events logs
        public static readonly string LOG_UPLOADED = "uploaded_files.log";
        public static readonly string LOG_FAILED = "failed_files.log";

        private static readonly ILog LOG = LogManager.GetLogger(typeof(FolderManager));

        // Folder handling
        private DirectoryInfo _baseFolder;

        private DirectoryInfo _uploadedFolder;

        private DirectoryInfo _retryLaterFolder;

        private DirectoryInfo _retryMonitorLaterFolder;

        private DirectoryInfo _sizeExceededFolder;

        private DirectoryInfo _malformedFolder;

        private DirectoryInfo _logsFolder;

        // Log handling
        private FileInfo _uploadedFilesLog;

        private FileInfo _failedFilesLog;

        // Current uploads
        private FileInfo _currentUploadsListFile;
        public FileInfo CurrentUploadsFile
        {
            get { return _currentUploadsListFile; }
        }

        private string TMP_CURRENT_UPLOADS_FILE = "current_uploads_{0}.tmp";

        private FolderSizeManager _backlogSizeManager;

        private FolderSizeManager _retryMonitorLaterSizeManager;

        private FolderSizeManager _uploadedSizeManager;

        #region ctor
        /// <summary>
        /// The applications that consume TouchpointAnalyticsClientAPI are shared between _MANY_ different users/services.
        /// Therefore, we need to make sure that different applications do not step on each other's toes, by naming the current uploads file after the invoker type
        /// </summary>
        public FolderManager(Type callerType)
        {
            // The caller's type name goes into the current uploads file name, so two callers with
            // the same short type name from different namespaces share one file.
            this.TMP_CURRENT_UPLOADS_FILE = String.Format(this.TMP_CURRENT_UPLOADS_FILE, callerType.Name);

            // Every folder and log below sits under this base folder, so it is created first and
            // each later Create call can rely on it.
            var baseFolder = TouchpointAnalyticsClientConstants.TransferInterfaceFolder;

            this._baseFolder = new DirectoryInfo(baseFolder);

            if (!this._baseFolder.Exists)
            {
                this._baseFolder.Create();
            }

            // Each subfolder is created up front, so the copy and move methods never need to
            // create their target folder themselves.
            this._uploadedFolder = new DirectoryInfo(Path.Combine(this._baseFolder.FullName, FOLDER_UPLOADED));
            if (!this._uploadedFolder.Exists)
            {
                this._uploadedFolder.Create();
            }

            this._retryLaterFolder = new DirectoryInfo(Path.Combine(this._baseFolder.FullName, FOLDER_RETRY_LATER));
            if (!this._retryLaterFolder.Exists)
            {
                this._retryLaterFolder.Create();
            }

            this._retryMonitorLaterFolder = new DirectoryInfo(Path.Combine(this._baseFolder.FullName, FOLDER_RETRY_MONITOR_LATER));
            if (!this._retryMonitorLaterFolder.Exists)
            {
                this._retryMonitorLaterFolder.Create();
            }

            this._logsFolder = new DirectoryInfo(Path.Combine(this._baseFolder.FullName, FOLDER_LOGS));
            if (!this._logsFolder.Exists)
            {
                this._logsFolder.Create();
            }

            this._malformedFolder = new DirectoryInfo(Path.Combine(this._baseFolder.FullName, FOLDER_MALFORMED));
            if (!this._malformedFolder.Exists)
            {
                this._malformedFolder.Create();
            }

            this._sizeExceededFolder = new DirectoryInfo(Path.Combine(this._baseFolder.FullName, FOLDER_SIZE_EXCEEDED));
            if (!this._sizeExceededFolder.Exists)
            {
                this._sizeExceededFolder.Create();
            }

            // Create returns an open stream, and it is closed at once so later AppendText calls
            // are not blocked by this process holding the file.
            this._uploadedFilesLog = new FileInfo(Path.Combine(this._logsFolder.FullName, LOG_UPLOADED));
            if (!this._uploadedFilesLog.Exists)
            {
                // this will create the file
                this._uploadedFilesLog.Create().Close();
            }

            this._failedFilesLog = new FileInfo(Path.Combine(this._logsFolder.FullName, LOG_FAILED));
            if (!this._failedFilesLog.Exists)
            {
                // this will create the file
                this._failedFilesLog.Create().Close();
            }

            this._currentUploadsListFile = new FileInfo(Path.Combine(this._logsFolder.FullName, this.TMP_CURRENT_UPLOADS_FILE));
            if (!this._currentUploadsListFile.Exists)
            {
                // this will create the file
                this._currentUploadsListFile.Create().Close();
            }

            // One limit, in megabytes, is shared by the size managers below. When the key is
            // missing, 500 MB is used.
            float? maxBacklogSize = TaConfigurationFile.Instance.ReadFloat("general.backlogSizeMB");

            var size = maxBacklogSize.HasValue ? maxBacklogSize.Value : DEFAULT_BACKLOG_SIZE;

            // The backlog manager measures only retry-later; retry-monitor-later has its own.
            this._backlogSizeManager = new FolderSizeManager(this._retryLaterFolder, size);
            this._retryMonitorLaterSizeManager = new FolderSizeManager(this._retryMonitorLaterFolder, size);
            // Creating each manager shrinks its folder right away if the folder is already over
            // the limit, so building a FolderManager can delete files.
            this._uploadedSizeManager = new FolderSizeManager(this._uploadedFolder, size);
        }
        #endregion

        #region Files management
        /// <summary>
        /// Copies a file to uploaded, respecting limits
        /// </summary>
        public bool CopyToUploaded(string filePath, out FileInfo destinationFile, bool moveInstead = false)
        {
            var file = new FileInfo(filePath);

            // Every failure, including a failed MakeRoomFor or a copy that fails inside CopyFile,
            // is reported as false.
            try
            {
                // Room is made before copying, so the oldest uploaded files are deleted even if
                // the copy then fails.
                this._uploadedSizeManager.MakeRoomFor(file);
                return this.CopyFile(this._uploadedFolder, file, moveInstead, out destinationFile);
            }
            catch (Exception)
            {
                destinationFile = null;
                return false;
            }
        }

        /// <summary>
        /// Copies a file to uploaded, respecting limits
        /// </summary>
        public bool CopyToUploaded(string filePath, bool moveInstead = false)
        {
            FileInfo outFile;
            return this.CopyToUploaded(filePath, out outFile, moveInstead);
        }

        /// <summary>
        /// Copies a file to retry later, respecting limits
        /// </summary>
        public bool CopyToRetryLater(string filePath, out FileInfo destinationFile, bool moveInstead = false)
        {
            var file = new FileInfo(filePath);

            try
            {
                // Old backlog files are deleted before the copy is attempted, so a failed copy can
                // still lose older entries.
                this._backlogSizeManager.MakeRoomFor(file);
                return this.CopyFile(this._retryLaterFolder, file, moveInstead, out destinationFile);
            }
            catch (Exception)
            {
                destinationFile = null;
                return false;
            }
        }

        /// <summary>
        /// Copies a file to retry monitor later, respecting limits
        /// </summary>
        public bool CopyToRetryMonitorLater(string filePath, out FileInfo destinationFile, bool moveInstead = false)
        {
            var file = new FileInfo(filePath);

            try
            {
                this._retryMonitorLaterSizeManager.MakeRoomFor(file);
                return this.CopyFile(this._retryMonitorLaterFolder, file, moveInstead, out destinationFile);
            }
            catch (Exception)
            {
                destinationFile = null;
                return false;
            }
        }

        /// <summary>
        /// Copies a file to retry later, respecting limits
        /// </summary>
        public bool CopyToRetryLater(string filePath, bool moveInstead = false)
        {
            FileInfo outFile;
            return this.CopyToRetryLater(filePath, out outFile, moveInstead);
        }

        /// <summary>
        /// Copies a file to the malformed folder (does NOT respect ANY size limit)
        /// </summary>
        public bool CopyToMalformed(string filePath, bool moveInstead = false)
        {
            try
            {
                FileInfo outFile;
                // No size manager is called, so this folder can grow without bound.
                return this.CopyFile(this._malformedFolder, new FileInfo(filePath), moveInstead, out outFile);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Copies a file to the size exceeded folder (does NOT respect ANY size limit)
        /// </summary>
        public bool CopyToSizeExceeded(string filePath, bool moveInstead = false)
        {
            try
            {
                FileInfo outFile;
                return this.CopyFile(this._sizeExceededFolder, new FileInfo(filePath), moveInstead, out outFile);
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion

        #region Log management
        /// <summary>
        /// Writes a line to the specified log
        /// </summary>
        public void WriteToLog(LogType log, string message)
        {
            try
            {
                // Both logs share the logs folder, and it is recreated here in case it was removed
                // after construction.
                if (!this._uploadedFilesLog.Directory.Exists)
                {
                    this._uploadedFilesLog.Directory.Create();
                }

                if (!this._failedFilesLog.Directory.Exists)
                {
                    this._failedFilesLog.Directory.Create();
                }

                StreamWriter writer = null;

                switch (log)
                {
                    case LogType.UPLOADED:
                        writer = this._uploadedFilesLog.AppendText();
                        break;
                    case LogType.FAILED:
                        writer = this._failedFilesLog.AppendText();
                        break;
                    default:
                        // An unknown log type writes nothing and opens no file.
                        return;
                }

                // Close runs only if WriteLine succeeds. If WriteLine throws, the empty catch
                // below swallows the error and leaves the writer for the garbage collector to
                // close.
                writer.WriteLine(message);
                writer.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The supported log types
        /// </summary>
        public enum LogType
        {
            UPLOADED,
            FAILED
        }
        #endregion

        #region Private utility methods
        /// <summary>
        /// Tells if a file given its name exists in the destination folder
        /// </summary>
        private bool ExistsInFolder(DirectoryInfo folder, FileInfo file)
        {
            return File.Exists(Path.Combine(folder.FullName, file.Name));
        }

        /// <summary>
        /// Copies a file into a given folder with error checking
        /// </summary>
        private bool CopyFile(DirectoryInfo targetFolder, FileInfo sourceFile, bool moveInstead, out FileInfo actualDestinationFile)
        {
            var baseFileName = sourceFile.Name;

            // The clash is checked against the source file name. The new name is not checked
            // again, so a second clash within the same hundredth of a second makes CopyTo or
            // MoveTo fail.
            if (this.ExistsInFolder(targetFolder, sourceFile))
            {
                baseFileName = this.FixConflictingFileName(baseFileName);
            }

            var targetFilePath = Path.Combine(targetFolder.FullName, baseFileName);

            actualDestinationFile = new FileInfo(targetFilePath);

            try
            {
                if (moveInstead)
                {
                    sourceFile.MoveTo(targetFilePath);
                }
                else
                {

                    // CopyTo without overwrite throws when the target exists. The exception is
                    // caught below and turned into false.
                    sourceFile.CopyTo(targetFilePath);
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The upload backlog is a folder that acts as a queue, so when we process files we need to make sure that they are ordered by date. To that end,
        /// in cases of file conflicts, other than doing a plain copy of the file, we need to respect the file order, by renaming the file to something sequential
        /// </summary>
        private string FixConflictingFileName(string fileBaseName)
        {
            // The suffix uses the UTC time down to hundredths of a second. For example, "a.json"
            // copied at 2024-01-02 03:04:05.67 UTC becomes "a_2024-01-02-03-04-05-67.json".
            var fileNameSuffix = string.Format("_{0}{1}", DateTime.UtcNow.ToString(FolderManager.DATE_FORMAT), Path.GetExtension(fileBaseName));
            return Path.GetFileNameWithoutExtension(fileBaseName) + fileNameSuffix;
        }
        #endregion

        #region Getters
        /// <summary>
        /// Gets all the pending files to upload
        /// </summary>
        public string[] BacklogFiles
        {
            // Only the top level of retry-later is listed. Files in retry-monitor-later are not
            // part of this backlog.
            get { return Directory.GetFiles(this._retryLaterFolder.FullName); }
        }
        #endregion
    }
}
