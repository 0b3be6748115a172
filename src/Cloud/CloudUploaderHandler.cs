using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.HttpInterface;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils;
using log4net;
using Newtonsoft.Json.Linq;
using TouchpointAnalyticsClientAPI.Code.Cloud.Utils;
namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud
{
    /// <summary>
    /// Uploader front end: writes monitor content to disk encrypted, then uploads it or parks it in
    /// the backlog depending on ShouldUpload and the authorization flags.
    /// </summary>
    public class CloudUploaderHandler : IHttpInterface
    {
        public bool _transferDisabledByAuthorization = false;
        private int _fileCount;
        private readonly CloudStorageManager _cloudManager = new CloudStorageManager();
        private static ILog LOG = LogManager.GetLogger(typeof(CloudUploaderHandler));

        public ControlInterventionLevel Authenticate()
        {
            try
            {
                AuthorizationController.DoAuthorization();
                return ControlInterventionLevel.NONE;
            }
            catch (AuthorizationControlException e)
            {
                if (e.InterventionLevel == ControlInterventionLevel.HOLD || e.InterventionLevel == ControlInterventionLevel.STOP)
                {
                    LOG.Warn("*** WARNING | TRANSFERS ARE TEMPORARILY DISABLED ***");
                    _transferDisabledByAuthorization = true;
                }
                // STOP also matched the HOLD check above, so the flag is already set; both levels
                // end with transfers disabled. DISABLE and UNINSTALL are only returned, not
                // recorded here.
                if (e.InterventionLevel == ControlInterventionLevel.STOP)
                {
                    LOG.Warn("*** WARNING | PERMANENTLY DISABLING ALL UPLOADS! | WARNING ***");
                    _transferDisabledByAuthorization = true;
                }
                // Returned rather than rethrown so the caller can act on the level; NONE means
                // authorization passed.
                return e.InterventionLevel;
            }
        }

        /// <summary>
        /// Returns false on any exception, including directory creation, serialization, encryption
        /// or write failures; the caller only learns success or failure. A saved file that can't
        /// be uploaded goes to the backlog.
        /// </summary>
        public bool SaveToDisk(string contentToFlush, string monitorName, bool farewell = false)
        {
            try
            {

                // ----------------------------------------------------------
                // Save-to-Disk block - The content received will be encrypted and saved on the file system, on the 'JSON Files' folder, and uploaded unless it's a farewell.
                //                      If the saving of the file fails, false is returned
                // ----------------------------------------------------------
                var fileName = $"{monitorName}_{TimeUtils.UtcNowTimestamp()}_{++_fileCount}";

                var filePath = $"{TouchpointAnalyticsClientConstants.CommonDataFolderPath}/JSON Files/{fileName}.json";
                FileInfo info = new FileInfo(filePath);
                if (info.Directory != null && !info.Directory.Exists)
                {
                    LOG.Debug($"[{info.Directory}] directory does not exists. Creating it...");
                    info.Directory.Create();
                }

                // Content that does not parse as a JSON object, including a JSON array, is
                // serialized as a JSON string literal, so the saved file is always valid JSON
                // before encryption.
                if (!IsValidJson(contentToFlush))
                {
                    contentToFlush = Newtonsoft.Json.JsonConvert.SerializeObject(contentToFlush,
                                            Newtonsoft.Json.Formatting.Indented,
                                            new Newtonsoft.Json.JsonSerializerSettings { NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore });
                }

                // Encrypt the file's content
                contentToFlush = CryptoUtils.EncryptString(contentToFlush);

                File.WriteAllText(info.FullName, contentToFlush);

                // The file stays on disk either way; a farewell file is only written here, not
                // uploaded.
                if (!farewell) // When farewell , we won't upload the content
                {
                    try
                    {
                        Process(new List<FileInfo> { info }, true);
                    }
                    catch (Exception e)
                    {
                        LOG.Error($"Unable to upload [{filePath}], adding it to the backlog. Reason: {e.Message}");
                        _cloudManager.AddToBacklog(info);
                    }
                }

                LOG.Info($"File to be sent succesfully saved at [{filePath}]");
                return true;
            }
            catch (Exception e)
            {
                LOG.Error($"Unable to create file to be flushed to the cloud. Reason: {e.Message}");
                return false;
            }

        }



        /// <summary>
        /// Files are only uploaded if ShouldUpload passes at this moment; otherwise every file goes
        /// straight to the backlog.
        /// </summary>
        public void Process(List<FileInfo> filesToUpload, bool uploadingMonitorData = false)
        {

            if (ShouldUpload())
            {
                LOG.Warn("ShouldUpload: True. Data will be uploaded.");

                // Connect can throw "Unauthorized" when authorization has not yet succeeded; that
                // exception is not caught here.
                _cloudManager.Connect();

                // Iterate it, upload it
                LOG.Warn("Starting to upload files...");

                foreach (FileInfo file in filesToUpload)
                    _cloudManager.UploadFile(file, uploadingMonitorData);


                // Flush old files that failed to upload on a previous cycle
                if (filesToUpload.Count == 0)
                    _cloudManager.FlushFailedFiles();
            }
            // -------------------------
            // Not uploading? - Add them to the backlog to be uploaded later
            else
            {
                LOG.Warn("ShouldUpload: False. Data will not be uploaded.");

                filesToUpload.ForEach(file => _cloudManager.AddToBacklog(file));
                LOG.Warn($"[{filesToUpload.Count}] files were added to the backlog (retry-later)");
            }

        }

        /// <summary>
        /// Bypasses ShouldUpload so the final upload is attempted even when transfers are held.
        /// </summary>
        public void FarewellUpload(FileInfo fileToUpload, bool uploadingMonitorData = false)
        {
            _cloudManager.Connect();
            var uploadResult = _cloudManager.UploadFile(fileToUpload, uploadingMonitorData);

            LOG.Warn("Consent Revocation upload result: " + uploadResult.ToString());
        }

        public bool AddToBacklog(List<FileInfo> filesToAdd)
        {
            LOG.Warn("Adding files to backlog...");
            foreach (var file in filesToAdd)
            {
                _cloudManager.AddToBacklog(file);
            }
            // Always true; failures are reported by CloudStorageManager.AddToBacklog in the log
            // and event log, not through this result.
            return true;
        }

        /// <summary>
        /// Checks if we can upload.
        /// </summary>
        /// <returns>Whether we'll upload or not</returns>
        public bool ShouldUpload()
        {
            try
            {
                // Any exception from the check counts as "don't upload", so data falls back to the
                // backlog rather than being lost.
                return TouchpointAnalyticsClientAPI.Code.Cloud.Utils.ShouldHelper.ShouldUpload(this);
            }
            catch (Exception e)
            {
                LOG.Warn("Unable to transfer data due to an exception when checking for 'ShouldUpload'", e);
                EventLogUtils.WriteEntryInEvents($"Unable to transfer data due to an exception when checking for 'ShouldUpload': {e.Message}\n{e.StackTrace}", EventLogEntryType.Warning, WindowsEventCodes.AVOIDED_TRANSFER_DUE_TO_SHOULDUPLOAD_EXCEPTION);
            }

            return false;
        }


        public bool IsTransmissionDisabled()
        {
            if (!BaseTouchpointAnalyticsClientPropertiesIni.TransmissionEnabled)
            {
                LOG.Warn("*** UPLOAD DISABLED, ADDING TO BACKLOG (retry-later) ***");
                return true;
            }

            return false;
        }



        /// <summary>
        /// Test the content to be sent is a valid Json.
        /// </summary>
        /// <param name="content">The string to be tested</param>
        /// <returns>Whether the content parses as a Json object</returns>
        private bool IsValidJson(string content)
        {
            // Only a JSON object counts; arrays, scalars and null input all yield false.
            bool result = false;
            try
            {
                JObject.Parse(content);
                result = true;
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Flushes the backlog folder (retry-later) if it's not disabled for some reason (by ShouldUpload)
        /// </summary>
        public void FlushBacklog()
        {
            if (ShouldUpload())
            {
                // This is a small bit of code to attempt to connect if not connected to upload those old files.
                _cloudManager.Connect();

                _cloudManager.FlushFailedFiles();
            }
        }

        /// <summary>
        /// Background worker entry: flushes the backlog without consulting ShouldUpload; failures
        /// are only logged.
        /// </summary>
        void IHttpInterface.WebWorker()
        {

            try
            {
                _cloudManager.Connect();
                _cloudManager.FlushFailedFiles();

            }
            catch (Exception e)
            {
                LOG.Error("Failed to connect to cloud or failed to upload files from retry-later" + e.Message);
            }

        }
    }
}
