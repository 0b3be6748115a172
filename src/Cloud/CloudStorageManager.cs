/*
 * Wraps one CloudClient for the uploader. Connect reads the transfer settings, builds a Kinesis
 * client through ConnectionBuilder and marks the manager connected. UploadFile refuses to work
 * until that has happened. A successful upload triggers a backlog flush, in which each retry-later
 * file must pass HashStore.Validate or is deleted by the client. Files that fail to upload, or are
 * added to the backlog, get the hash of their copy recorded in HashStore, which lets them pass
 * that check later.
 */
using System;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils;
using log4net;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using System.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud
{
    class CloudStorageManager
    {

        private FolderManager _manager = new FolderManager(typeof(CloudStorageManager));
        private CloudClient _cloudClient;
        /// <summary>
        /// Set only at the end of a Connect that got through client setup without throwing;
        /// UploadFile checks it before touching _cloudClient.
        /// </summary>
        private bool _connected = false;

        private const string DEFAULT_CONTAINER = "active-health";
        private string _container;
        private static readonly ILog LOG = LogManager.GetLogger(typeof(CloudStorageManager));

        /// <summary>
        /// The authentication check sits outside the try, so "Unauthorized" reaches the caller.
        /// Inside the try, AuthorizationControlException from Build is rethrown, while any other
        /// failure is only logged and leaves _connected as it was. Each call builds a new client.
        /// </summary>
        public void Connect()
        {
            if (!AuthorizationController.IsAuthenticated)
            {
                throw new Exception("Unauthorized");
            }
            try
            {
                CloudProperties cloudProperties = new CloudProperties();

                bool? compressedPayload = TaConfigurationFile.Instance.ReadBool("transfer.compressedPayload");

                // As by now, we only have Kinesis Streams as a connection
                string destination = TaConfigurationFile.Instance.ReadString("transfer.cloudDestination");
                // The comparison goes through ToUpper, so "kinesis" matches. A null, empty or
                // other value falls to the NotImplementedException, which the generic catch logs.
                if (!string.IsNullOrEmpty(destination) && destination.ToUpper() == "KINESIS")
                {
                    _cloudClient = new ConnectionBuilder().SetAmazonProperties(cloudProperties)
                                                          .Build(ConnectionPolicy.AMAZON_KINESIS);
                    _container = TaConfigurationFile.Instance.ReadString("transfer.cloudDestinationTarget");

                    if (string.IsNullOrEmpty(_container))
                    {
                        throw new ArgumentException("CloudDestinationBucket wasn't set");
                    }
                    LOG.Info("Target set to Kinesis DataStream");
                }
               
                else
                {
                    throw new NotImplementedException($"Destination {destination} is not a valid one");
                }

                // A missing setting reads as null and leaves compression off; only an explicit
                // true turns it on.
                _cloudClient.CompressPayload = compressedPayload != null && compressedPayload.Value;
                _connected = true;
            }
            catch (AuthorizationControlException)
            {
                throw;
            }
            catch (Exception e)
            {
                LOG.Error("Couldn't connect to the cloud", e);
            }
        }

        public bool FlushFailedFiles()
        {
            LOG.Warn("Attempting to upload retry-later files...");
            // The filter returns false for any result other than Match, and
            // CloudClient.FlushFailedFiles then deletes that file instead of uploading it. The
            // flush stops at the first backlog file that fails to upload.
            _cloudClient.FlushFailedFiles(_container, (file) =>
            {
                var result = HashStore.Instance.Validate(file);
                if (result != HashStore.HashMatchingResult.Match)
                {
                    var message = string.Format("-- SECURITY WARNING -- Backlog file {0} has been tampered with, won't be uploaded -- Result : '{1}'", file, result);
                    LOG.Error(message);
                    EventLogUtils.WriteEntryInEvents(message, System.Diagnostics.EventLogEntryType.Warning, WindowsEventCodes.TA_FILE_TAMPERED);
                    return false;
                }
                return true;

            });
            return true;
        }

        /// <summary>
        /// uploadingMonitorData decides whether a failed file goes to the monitor retry folder or
        /// to the general retry-later folder.
        /// </summary>
        public bool UploadFile(FileInfo fileToUpload, bool uploadingMonitorData = false)
        {
            // Safety mechanism to let the client know we tried to write before the telemetry instance is connected to a container
            if (!_connected)
            {
                LOG.Warn("Not connected yet, call Connect() before");
                return false;
            }

            if (_cloudClient != null)
            {
                FileInfo destinationFileInfo;
                // On success the file is copied, not moved, to the uploaded folder. On failure
                // destinationFileInfo is the retry-later copy, and its hash is recorded so the
                // Match check accepts it.
                if (_cloudClient.UploadFile(_container, fileToUpload, out destinationFileInfo, moveInsteadOfCopying: false, uploadingMonitorData: uploadingMonitorData))
                {
                    LOG.Warn(string.Format("Uploaded file {0}", fileToUpload));

                    // If a file failed on a previous cicle, and now we've just successfuly uploaded a new file, check the backlog folder if there's any files to be uploaded
                    FlushFailedFiles();

                    return true;
                }
                else
                {
                    LOG.Error(string.Format("File failed to upload: {0}", fileToUpload));

                    // Since we failed to upload the file, update the valid hash to include the destination file
                    HashStore.Instance.UpdateHash(destinationFileInfo.FullName);
                }
            }

            return false;
        }

        /// <summary>
        /// Deletes every path in this manager's own backlog listing, with no upload or hash check.
        /// </summary>
        public void ClearBacklog()
        {
            LOG.Info("Clearing backlog...");
            foreach (var file in _manager.BacklogFiles)
            {
                LOG.DebugFormat("Deleting file {0} from the backlog", file);
                File.Delete(file);
            }
        }

        /// <summary>
        /// The copy keeps the original in place, and its hash is recorded. A failed copy is logged
        /// and written to the Windows event log instead of throwing.
        /// </summary>
        public void AddToBacklog(FileInfo fileToAdd)
        {
            FileInfo dest;

            if (_manager.CopyToRetryLater(fileToAdd.FullName, out dest, false))
            {
                HashStore.Instance.UpdateHash(dest.FullName);
                LOG.InfoFormat("File '{0}' added to backlog", fileToAdd.Name);
            }
            else
            {
                var msg = string.Format("Unable to add file '{0}' to backlog", fileToAdd.Name);
                LOG.Warn(msg);
                EventLogUtils.WriteEntryInEvents(msg, System.Diagnostics.EventLogEntryType.Warning, WindowsEventCodes.BACKLOG_ADD_FAILED);
            }
        }
    }
}
