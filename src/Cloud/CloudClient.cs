using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using log4net;
using System.Threading;
using System.Globalization;
using IXVEVO.TouchpointAnalyticsClient.Commons.Handler;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud
{
    /// <summary>
    /// Shared upload logic for cloud clients: file naming, the uploaded, retry-later and
    /// monitor-retry folders, and a list of in-flight uploads guarded by a mutex.
    /// </summary>
    public abstract class CloudClient : IDisposable
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(CloudClient));
        /// <summary>
        /// 512 MiB = 536,870,912 bytes.
        /// </summary>
        protected const int MAX_SIZE = 1024 * 1024 * 512;
        protected const string ONGOING_FOLDER = "ongoing";
        protected const string DATE_FORMAT_STRING = "{0:yyyy-MM-dd-HH-mm-ss-fff}";

        public virtual int MaxSize => MAX_SIZE;

        protected FolderManager _folderManager;
        /// <summary>
        /// Getter for the folder manager from the cloud client
        /// </summary>
        public FolderManager FolderManager => _folderManager;

        /// <summary>
        /// Whether the Payload content will be uploaded compressed or plain
        /// </summary>
        public bool CompressPayload { get; set; }

        protected FileInfo _currentUploadsListFile;
        protected Mutex _currentUploadsFileLock;

        protected CloudClient()
        {
            _folderManager = new FolderManager(GetType());
            _currentUploadsListFile = _folderManager.CurrentUploadsFile;
            // An unnamed Mutex is local to this process, so it guards the current-uploads list
            // only among threads of this process.
            _currentUploadsFileLock = new Mutex();
        }

        /// <summary>
        /// Lists the containers the cloud service has.
        /// </summary>
        /// <returns></returns>
        public abstract List<string> ListContainers();

        /// <summary>
        /// List the files of a specific container
        /// </summary>
        /// <param name="container">The container to list the files from.</param>
        /// <returns></returns>
        public abstract List<string> ListFiles(string container);

        /// <summary>
        /// Deletes a file on the specified container
        /// </summary>
        /// <param name="container">The container to delete from</param>
        /// <param name="fileName">The file to delete</param>
        /// <param name="wasOngoing">Whether to remove the 'ongoing' suffix that marks the upload as unfinished</param>
        /// <returns></returns>
        public abstract bool DeleteFile(string container, string fileName, bool wasOngoing = false);

        /// <summary>
        /// Renames a file
        /// </summary>
        /// <param name="sourcePath">The source path.</param>
        /// <param name="destPath">The destination path.</param>
        /// <returns>Whether the operation was successful.</returns>
        public abstract bool RenameFile(string sourcePath, string destPath);

        /// <summary>
        /// Check if a file exists in the cloud.
        /// </summary>
        /// <param name="container">The container where the file would be stored.</param>
        /// <param name="fileName">The name of the file we want to check.</param>
        /// <returns>Whether the file exists or not.</returns>
        public abstract bool FileExists(string container, string fileName);

        /// <summary>
        /// Base function to upload a file.
        /// </summary>
        /// <param name="container">The container where the file will be stored.</param>
        /// <param name="destinationFileName">The name the file will be stored as.</param>
        /// <param name="fileToUpload">The file to be uploaded.</param>
        /// <param name="retries">The number of retries this upload will tolerate</param>
        /// <returns>Whether the upload was a success or not.</returns>
        protected abstract bool InternalUploadFile(string container, string destinationFileName, FileInfo fileToUpload, int retries);

        /// <summary>
        /// Checks whether the client has a valid connection to it's resource
        /// </summary>
        /// <returns></returns>
        public abstract bool HasConnectivity();


        /// <summary>
        /// Uploads a file to the cloud.
        /// </summary>
        /// <param name="container">The container where the file will be stored.</param>
        /// <param name="fileToUpload">The file to be uploaded.</param>
        /// <param name="tries">The number of retries this upload will make.</param>
        public bool UploadFile(string container, FileInfo fileToUpload, out FileInfo fileDestination, int tries = 5, bool moveInsteadOfCopying = false, bool uploadingMonitorData = false)
        {

            // The remote name is sanitized, so distinct local names can collide after cleaning,
            // e.g. "a b.json" and "a_b.json".
            string remoteFileName = GetSafeUri(Path.GetFileName(fileToUpload.FullName));

            LOG.DebugFormat("Entering upload file. [{0}] -> [{1}]", remoteFileName, container);

            // On a name clash, a UTC timestamp is appended before the extension, e.g.
            // "x_2020-01-02-03-04-05-678.json". The extension is taken from the local file, not
            // from the sanitized name.
            if (FileExists(container, remoteFileName))
            {
                remoteFileName = Path.GetFileNameWithoutExtension(remoteFileName) + "_" + string.Format(DATE_FORMAT_STRING, DateTime.UtcNow) + fileToUpload.Extension;
                LOG.DebugFormat("Renaming file to {0}", remoteFileName);
            }

            LOG.DebugFormat("Starting upload...");

            bool uploadResult = InternalUploadFile(container, remoteFileName, fileToUpload, tries);

            if (uploadResult)
            {
                LOG.Debug($"Copying file [{fileToUpload.FullName}] to uploaded files folder");
                _folderManager.CopyToUploaded(fileToUpload.FullName, out fileDestination, moveInsteadOfCopying);
                LOG.Debug($"Success! File [{fileToUpload.FullName}] copied to uploaded files folder");
            }
            else
            {
                // A failed upload always leaves a copy in one retry folder, and fileDestination
                // points at that copy.
                if (!uploadingMonitorData)
                {
                    fileDestination = AddToRetryLaterFolder(fileToUpload.FullName);
                }
                else
                {
                    fileDestination = AddToRetryMonitorLaterFolder(fileToUpload.FullName);
                }
            }

            var logType = uploadResult ? FolderManager.LogType.UPLOADED : FolderManager.LogType.FAILED;
            _folderManager.WriteToLog(logType, $"[{DateTime.UtcNow:yyyy-MM-dd H:mm:ss} UTC] {fileToUpload.FullName}");

            return uploadResult;
        }

        /// <summary>
        /// Uploads a file to the cloud.
        /// </summary>
        /// <param name="container">The container where the file will be stored.</param>
        /// <param name="fileToUpload">The file to be uploaded.</param>
        /// <param name="tries">The number of retries this upload will make.</param>
        public bool UploadFile(string container, FileInfo fileToUpload, int tries = 5, bool moveInsteadOfCopying = false)
        {
            return UploadFile(container, fileToUpload, out _, tries, moveInsteadOfCopying, false) ;
        }

        /// <summary>
        /// Uploads multiple files to the cloud.
        /// </summary>
        /// <param name="container">The container where the files will be stored.</param>
        /// <param name="listToUpload">The path to the files to upload.</param>
        /// <param name="tries">The number of retries upload the file will be attempted in case it fails.</param>
        public bool UploadMultipleFiles(string container, List<string> listToUpload, int tries = 5, bool moveInsteadOfCopying = false)
        {
            ConnectionType connectionType = ConnectionBuilder.GetConnectionType(this);

            if (!ListContainers().Contains(container))
            {
                LOG.ErrorFormat("Container [{0}] doesn't exist on [{1}]", container, connectionType.ToString());
                return false;
            }

            // After the first failure, no further sends are attempted; the remaining valid files
            // are moved to retry-later instead.
            bool abortUpload = false;

            foreach (var fileToUpload in listToUpload)
            {
                if (IsInvalidFile(fileToUpload))
                    continue;

                if (!abortUpload)
                {
                    LOG.Info($"Attempting to send [{fileToUpload}]");
                    if (SendFile(fileToUpload, container))
                    {
                        LOG.Info($"[{fileToUpload}] successfully sent.");
                    }

                    else
                    {
                        abortUpload = true;
                        LOG.Error($"FAILED sending [{fileToUpload}]");
                        // Moved, not copied: the file leaves its source location.
                        FolderManager.CopyToRetryLater(fileToUpload, moveInstead: true);
                        LOG.WarnFormat("Collected file [{0}] to resend later", fileToUpload);
                        LOG.WarnFormat("WARNING: All remaining files will be handled for later retransmission");
                    }
                }
                else
                {
                    LOG.WarnFormat("Collecting file [{0}] to resend later", fileToUpload);
                    FolderManager.CopyToRetryLater(fileToUpload, moveInstead: true);
                }
            }

            // True only if every valid file was sent; invalid or missing files are skipped and do
            // not count as failures.
            return !abortUpload;
        }

        private bool SendFile(string fileName, string targetContainer)
        {
            try
            {
                fileName = Path.GetFullPath(fileName);
            }
            catch (Exception e)
            {
                LOG.Error($"Exception when resolving remote file name for [{fileName}]", e);
                return false;
            }

            return UploadFile(targetContainer, new FileInfo(fileName), 5);
        }

        private bool IsInvalidFile(string filePath)
        {
            try
            {
                filePath = Path.GetFullPath(filePath);
            }
            catch (Exception)
            {
                LOG.WarnFormat("File name is invalid: [{0}]", filePath);
                return true;
            }

            if (!File.Exists(filePath))
            {
                LOG.WarnFormat("File [{0}] doesn't exist", filePath);
                return true;
            }

            return false;
        }

        protected string GetSafeUri(string text)
        {
            // Decomposing first lets accents be dropped as separate marks, e.g. "é" becomes "e".
            // Spaces become "_", and anything outside [a-zA-Z0-9._] is removed.
            string normalized = text.Normalize(NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder();

            foreach (char c in normalized)
            {
                switch (CharUnicodeInfo.GetUnicodeCategory(c))
                {
                    case UnicodeCategory.SpaceSeparator:
                        sb.Append("_");
                        break;
                    case UnicodeCategory.NonSpacingMark:
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }

            var regexReplacePattern = @"[^a-zA-Z0-9\._]";
            return Regex.Replace(sb.ToString().Normalize(NormalizationForm.FormC), regexReplacePattern, "");
        }

        protected HttpWebResponse GetResponseFromRequest(HttpWebRequest request)
        {
            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException exception)
            {
                // Every WebException is rewrapped as a plain Exception, so callers cannot catch
                // WebException. The error response is read, which closes it, for the message.
                var content = exception.Response is HttpWebResponse errorResponse ? ReadContentFromResponse(errorResponse) : "";
                throw new Exception($"Error while executing a request. Server returned '{exception.Status.ToString()}' with message: {content}", exception);
            }
        }

        protected string ReadContentFromResponse(HttpWebResponse response)
        {

            if (response.GetResponseStream() == null)
            {
                response.Close();
                return "";
            }
            using (response)
            using (var stream = new StreamReader(response.GetResponseStream()))
            {
                return stream.ReadToEnd();
            }
        }

        /// <summary>
        /// Entries are "container|remoteName" lines, and duplicates are skipped. The early return
        /// still releases the mutex through finally.
        /// </summary>
        protected void AddToCurrentUploads(string container, string remoteFileName)
        {
            string text = container + "|" + remoteFileName;

            // If WaitOne itself throws, finally calls ReleaseMutex on a mutex this thread does not
            // own, which throws again.
            try
            {
                _currentUploadsFileLock.WaitOne();
                using (var stream = _currentUploadsListFile.OpenText())
                {
                    string currentLine;
                    while ((currentLine = stream.ReadLine()) != null)
                    {
                        if (currentLine == text)
                        {
                            return;
                        }
                    }
                }

                using (StreamWriter log = new StreamWriter(_currentUploadsListFile.FullName, true))
                {
                    log.WriteLine(text);
                }
            }
            catch (Exception e)
            {
                LOG.WarnFormat("Couldn't add {0} to the current uploads file:\n{1}", text, e.ToString());
            }
            finally
            {
                _currentUploadsFileLock.ReleaseMutex();
            }
        }

        protected void RemoveFromCurrentUploads(string container, string remoteFileName)
        {
            string text = container + "|" + remoteFileName;

            try
            {
                _currentUploadsFileLock.WaitOne();
                var currentUploadsList = new List<string>();
                using (StreamReader stream = new StreamReader(_currentUploadsListFile.FullName))
                {
                    string currentLine;
                    while ((currentLine = stream.ReadLine()) != null)
                    {
                        if (currentLine != text)
                        {
                            currentUploadsList.Add(currentLine);
                        }
                    }
                }

                // The whole file is rewritten without the matching lines, so every duplicate of
                // the entry is removed.
                using (StreamWriter writer = new StreamWriter(_currentUploadsListFile.FullName))
                {
                    foreach (string item in currentUploadsList)
                    {
                        writer.WriteLine(item);
                    }
                }
            }
            catch (Exception e)
            {
                LOG.WarnFormat("Couldn't remove {0} from the current uploads file:\n{1}", text, e.ToString());
            }
            finally
            {
                _currentUploadsFileLock.ReleaseMutex();
            }
        }

        /// <summary>
        /// Each "container|name" entry is treated as unfinished: the remote copy is deleted and the
        /// entry removed. A line without "|" throws IndexOutOfRangeException.
        /// </summary>
        protected void DoCleanup()
        {
            foreach (var file in File.ReadAllLines(_currentUploadsListFile.FullName).ToList())
            {
                var remoteFileInfo = file.Split(new char[] { '|' });
                DeleteFile(remoteFileInfo[0], remoteFileInfo[1], true);
                RemoveFromCurrentUploads(remoteFileInfo[0], remoteFileInfo[1]);
            }
        }

        public FileInfo AddToRetryLaterFolder(string filePath)
        {
            // A file already inside retry-later is returned as is, so retries don't copy it back
            // into the same folder.
            if (filePath.Contains(FolderManager.FOLDER_RETRY_LATER))
            {
                return new FileInfo(filePath);
            }
            else
            {
                LOG.Warn("Adding file: " + filePath + " to retry-later folder");
                FileInfo dest;
                _folderManager.CopyToRetryLater(filePath, out dest, false);
                return dest;
            }
        }
        
        public FileInfo AddToRetryMonitorLaterFolder(string filePath)
        {
            FileInfo dest;
            DirectoryInfo monitorSubdirectory = new DirectoryInfo(filePath);


            // A file already in the monitor retry folder is renamed in place with a fresh
            // timestamp instead of being copied again. The directory-name comparison uses the
            // parent's name string.
            if (monitorSubdirectory != null && monitorSubdirectory.Parent != null && Convert.ToString(monitorSubdirectory.Parent).Equals(FolderManager.FOLDER_RETRY_MONITOR_LATER))
            {
                string newPath = Path.Combine(monitorSubdirectory.Parent.FullName, "MonitorData_" + TimeUtils.UtcNowTimestamp() + ".json");
                dest = new FileInfo(newPath);
                monitorSubdirectory.MoveTo(dest.FullName);
                return dest;
            }

            else { 
                _folderManager.CopyToRetryMonitorLater(filePath, out dest, false);
                return dest;
            }
            
        }

        /// <summary>
        /// Flushes the files in the backlog folder. This folder contains files from previous failed attempts due to problems on the cloud resource or network.
        /// </summary>
        /// <param name="container">The container to be flushed</param>
        /// <param name="filterFunction">A filter function involving the files to be flushed (i.e: SHAHash checking)</param>
        /// <returns></returns>
        public bool FlushFailedFiles(string container, Func<string, bool> filterFunction = null)
        {
            var backlogFiles = _folderManager.BacklogFiles;

            foreach (string file in backlogFiles)
            {
                if (File.Exists(file))
                {
                    // A file rejected by the filter is deleted permanently, not kept for a later
                    // check.
                    if (filterFunction != null && !filterFunction(file))
                    {
                        LOG.Warn("Retry-later file is filtered, deleting: " + file);
                        // Remove the file
                        File.Delete(file);
                        // Continue with the next file
                        continue;
                    }
                    // Moves the file on success, so it leaves the backlog. The first failure stops
                    // the flush, and remaining files wait for the next cycle.
                    if (!UploadFile(container, new FileInfo(file), 1, true))
                    {
                        LOG.Warn("Failed to upload retry-later file: " + file);
                        return false;
                    }
                }
            }

            return true;
        }

        public void MoveMultipleFilesToBacklog(List<string> fileList)
        {
            foreach (string path in fileList)
            {
                if (IsInvalidFile(path))
                    continue;

                AddToRetryLaterFolder(path);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            _currentUploadsFileLock.Close();
            _currentUploadsFileLock = null;
        }
    }
}
