/*
 * Loads per-app dataclass definitions from encrypted JSON files in a metadata folder when the
 * provider is built, then on each collection reads encrypted event files from per-app data
 * folders. Each dataclass entry is checked against the field definitions for its key and version,
 * and the entries that pass go to the collector. While ConfigurationValidation is on, the
 * "providers.HPApps.configs" list filters apps and dataclasses and caps how many kilobytes of
 * files per day key are processed. A file is deleted once its content has been decrypted and
 * handled (copied first in test mode), and notes for each app go to a __messages.log in that app's
 * folder. When a run reaches its end, the state file gets the apps processed with their collection
 * time.
 */
using log4net;
using IXVEVO.TouchpointAnalyticsClient.API.History;
using IXVEVO.TouchpointAnalyticsClient.API.Providers.HPApps.Json;
using IXVEVO.TouchpointAnalyticsClient.API.Providers.HPApps.Meta;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace IXVEVO.TouchpointAnalyticsClient.API.Providers.HPApps
{
    /// <summary>
    /// Metadata is loaded once, in the constructor; each CollectNewDataClasses call then works from
    /// that AppsMetadata list, and configuration filtering narrows it in place.
    /// </summary>
    public class HPAppsProvider : Provider
    {
        // Log control
        private static readonly ILog LOG = LogManager.GetLogger(typeof(HPAppsProvider));

        /// <summary>
        /// Root holding one subfolder per app, whose files each define one version of one
        /// dataclass.
        /// </summary>
        private DirectoryInfo _baseMetadataDirectory;
        /// <summary>
        /// Root holding one subfolder per app with the encrypted event files to collect; the app's
        /// __messages.log sits in the same folder.
        /// </summary>
        private DirectoryInfo _baseDataClassDirectory;

        public override string Name { get { return "HPApps"; } }

        public override Type DataClassType { get { return typeof(HPAppsBaseDataClass); } }

        public override WindowsEventCodes DefaultErrorCode { get { return WindowsEventCodes.PROVIDER_CHECK_ERRORS; } }

        /// <summary>
        /// One entry per metadata subfolder that yielded at least one dataclass;
        /// CollectNewDataClasses replaces each entry's DataClasses with a filtered copy.
        /// </summary>
        internal List<HPAppMetadata> AppsMetadata { get; private set; }

        /// <summary>
        /// When false, the configuration list is not checked or used to filter, and no daily quota
        /// applies, so every file found is processed.
        /// </summary>
        public bool ConfigurationValidation { get; set; }

        /// <summary>
        /// Uses the fixed metadata and data roots; the internal overload takes other paths.
        /// </summary>
        public HPAppsProvider() : this(ExternalAppsConstants.METADATA_BASE_FOLDER, ExternalAppsConstants.DATACLASS_BASE_FOLDER)
        {
        }

        /// <summary>
        /// On any failure AppsMetadata is left empty, so a later collection finds no app.
        /// </summary>
        internal HPAppsProvider(string customMetadataPath, string customDataClassPath)
        {
            try
            {
                // Validation starts on; the public setter can turn it off after construction.
                ConfigurationValidation = true;
                _baseMetadataDirectory = new DirectoryInfo(customMetadataPath);
                _baseDataClassDirectory = new DirectoryInfo(customDataClassPath);
                // GetAppsMetadata reads _baseMetadataDirectory, and LogMessage uses both directory
                // fields, so they must be assigned first.
                AppsMetadata = GetAppsMetadata();
            }
            catch(Exception e)
            {
                AppsMetadata = new List<HPAppMetadata>();
                LOG.Error("Unable to parse apps metadata for MetadataPath=" + customMetadataPath + " DataClassPath=" + customDataClassPath, e);
                EventLogUtils.WriteEntryInEvents("Unable to parse apps metadata: " + e.Message, EventLogEntryType.Information, WindowsEventCodes.PROVIDER_INITIALIZATION_ERRORS, this.Name, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Runs in order: configuration checks, then for each known app the dataclass filter, the
        /// file grouping, the quota, the collection of each chosen file, and a status record. The
        /// state file is written only if the run gets past both configuration checks.
        /// </summary>
        public override void CollectNewDataClasses(ProviderStateFile providerStateFile, IDataClassCollector dataClassCollector)
        {
            //validate if the configuration for this providert exists
            List<string> providerConfigurations = TaConfigurationFile.Instance.ReadList<string>("providers.HPApps.configs");
            if(ConfigurationValidation){
                if(providerConfigurations == null || providerConfigurations.Count == 0)
                {
                    LOG.Info("Configuration not found. Provider won't run.");
                    return;
                }
            }

            //check if the configuration is correct, it should be: appName,version,collectionSize
            if (ConfigurationValidation)
            {
                // Each entry must be name, a dotted version and a whole number, e.g.
                // "MyApp,1.0,500" passes but "MyApp,1,500" fails. One bad entry stops the whole
                // run before any app is handled.
                if (providerConfigurations.Any((configString) => !(new Regex(@"^.+?,\d+\.\d+,\d+$")).IsMatch(configString)))
                {
                    LOG.Warn("Configuration string doesn't match expected format");
                    EventLogUtils.WriteEntryInEvents("Configuration string doesn't match expected format", EventLogEntryType.Warning, WindowsEventCodes.PROVIDER_CONFIGURATION_ERRORS);
                    return;
                }
            }

            // One record per app that reaches collection; serialized into the provider state file
            // at the end.
            List<AppCollectionStatus> appCollectionStatusList = new List<AppCollectionStatus>();

            // Each parsed entry supplies the Name, DataClassID and MaxCollectionSize used below.
            List<ConfigurationUtils.AppConfig> appConfigs = ConfigurationUtils.ParseExternalAppConfigs(providerConfigurations);
            foreach(HPAppMetadata metadata in AppsMetadata)
            {
                if (ConfigurationValidation)
                {
                    // App names are matched case-insensitively by lowering both sides.
                    if (!appConfigs.Any(config => config.Name.ToLower() == metadata.AppName.ToLower()))
                    {
                        LOG.InfoFormat("App {0} not found in configuration, data won't be uploaded", metadata.AppName);
                        LogMessage(MessageLevel.WARN, _baseDataClassDirectory, metadata.AppName, "This app isn't on configuration, data won't be uploaded");
                        continue;
                    }

                    //Remove dataclasses that are not on the configuration
                    metadata.DataClasses = metadata.DataClasses
                                                   .Where(dataclass =>
                                                   {
                                                       // A dataclass is kept only if some entry names both
                                                       // this app and this key. The result replaces the
                                                       // dictionary on the shared metadata object, so
                                                       // removed dataclasses stay removed on later runs of
                                                       // the same provider.
                                                       if (!appConfigs.Any(config => config.Name.ToLower() == metadata.AppName.ToLower() && dataclass.Key == config.DataClassID))
                                                       {
                                                           LOG.InfoFormat("Dataclass {0} for app {1} wasn't found in metadata", dataclass.Key, metadata.AppName);
                                                           LogMessage(MessageLevel.WARN, _baseDataClassDirectory, metadata.AppName, String.Format("Dataclass {0} isn't on configuration, it will not will be uploaded", dataclass.Key));
                                                           return false;
                                                       }
                                                       return true;
                                                   })
                                                   .ToDictionary(dataclassWithKey => dataclassWithKey.Key, dataclassWithKey => dataclassWithKey.Value);
                }

                // Files from every day key that pass the quota (or all files without validation),
                // collected after grouping.
                List<FileInfo> filesToProcess = new List<FileInfo>();

                // Files are grouped by the first 8 characters of their name, taken as the day key
                // for quota accounting; a shorter name is its own day key.
                Dictionary<string, List<FileInfo>> daysWithFiles = GetFilesForApp(metadata).GroupBy(x => x.Name.Substring(0, Math.Min(x.Name.Length, 8))).ToDictionary(files => files.Key, files => files.ToList());

                // Quota sizes are in kilobytes: each file's byte length is divided by 1024.
                if (ConfigurationValidation)
                {
                    foreach (KeyValuePair<string, List<FileInfo>> day in daysWithFiles)
                    {
                        double dayKbSize = 0;
                        // Find returns the first entry for the app, so with several entries per
                        // app the first one's limit applies. The check above guarantees a match
                        // under validation.
                        double maxSize = appConfigs.Find(config => config.Name.ToLower() == metadata.AppName.ToLower()).MaxCollectionSize;

                        day.Value.ForEach(file =>
                        {
                            // This runs before the quota test, so files that end up over quota are
                            // passed to FileVersioning as well.
                            FileVersioning.Instance.ScheduleForDeletion(file);
                            // Example with a limit of 100: files of 60 KB and 50 KB give 60 (kept)
                            // and then 110 (skipped, total stays 60). The return leaves only this
                            // file's lambda, so a later 30 KB file still fits at 90 and is kept.
                            var newKbSize = dayKbSize + (file.Length / 1024.0);

                            if (newKbSize <= maxSize)
                            {
                                filesToProcess.Add(file);
                            }
                            else
                            {
                                LOG.WarnFormat("App {0} exceeded its daily quota for day {1}", metadata.AppName, day.Key);
                                LogMessage(MessageLevel.WARN, _baseDataClassDirectory, metadata.AppName, "Quota exceeded for day: " + day.Key);
                                return;
                            }

                            dayKbSize = newKbSize;
                        });

                        // Reports the total of accepted files only, against the limit.
                        LOG.InfoFormat("App {0} is using {1:0.0}kb of its allocated data limit ({2:0.0}kb) for day {3}", metadata.AppName, dayKbSize, maxSize, day.Key);
                    }
                }
                else
                {
                    // Without validation every file of every day is processed.
                    foreach (KeyValuePair<string, List<FileInfo>> day in daysWithFiles)
                    {
                        filesToProcess.AddRange(day.Value);
                    }
                }

                // Files are handled in day-group order, then in the order GetFiles returned them
                // within each day.
                filesToProcess.ForEach(file => CollectDataClassesFromFile(metadata, file, dataClassCollector));

                // for each app which was processed, save the last collected time
                appCollectionStatusList.Add(new AppCollectionStatus() { AppName = metadata.AppName, LastCollectionDate = DateTime.Now });

            }

            //save the collected time for this provider
            providerStateFile.WriteToFile(JsonConvert.SerializeObject(appCollectionStatusList));
        }

        /// <summary>
        /// Expects decrypted JSON with an "events" array; each event has an "appsession" object and
        /// a "data" array of single-dataclass objects. A bad dataclass is logged and skipped. A
        /// structural error stops the rest of the file, but dataclasses already collected from it
        /// stay collected.
        /// </summary>
        private void CollectDataClassesFromFile(HPAppMetadata metadata, FileInfo file, IDataClassCollector dataClassCollector)
        {
            LOG.DebugFormat("Collecting data for app {0} in file {1}", metadata.AppName, file.Name);
            
            // Setup the varchar parsing
            Regex varcharRegex = new Regex(@"varchar\((?<VarcharAmount>\d+)\)");
            // Shared across fields and reassigned on each varchar test.
            Match varcharMatch = null;
            // Track the number of valid events
            int validEventCount = 0;

            // Open and decrypt the EventJSON file
            string fileContent = GetContentFromFile(file.FullName);
            
            // Checks if the file decryption was successful, if not skip to the next file
            if (string.IsNullOrEmpty(fileContent))
            {
                LOG.WarnFormat("Encrypted content was not understood for app {0} in file {1}", metadata.AppName, file.Name);
                // Returning here skips HandleFileCollectionCleanup, so a file that cannot be
                // decrypted stays in the app folder.
                return;
            }

            // Catches parse and cast failures above the dataclass level, e.g. a missing "events"
            // token or an event whose "data" is not an array.
            try
            { 
                // Parse the HPApp Event file
                foreach (JObject aEventJSON in ((JArray)JObject.Parse(fileContent).SelectToken("events")))
                {
                    // Get the App Session metadata
                    AppSession appSession = aEventJSON.SelectToken("appsession").ToObject<AppSession>();

                    // Parse the HPApp DataClass list for a single event
                    foreach(JObject dataClassJSON in (JArray)aEventJSON.SelectToken("data"))
                    {
                        // Any failure inside one dataclass is caught below, so the remaining
                        // dataclasses in the event still get processed.
                        try
                        {
                            // Parse the metadata definition and throw an exception if it's invalid
                            string key = dataClassJSON.Properties().Where(p => !p.Name.StartsWith("__")).Select(p => p.Name).FirstOrDefault();

                            // If there is no valid key, skip the dataclass
                            if (key == null)
                            {
                                // Happens when the object is empty or every property name starts
                                // with "__".
                                LOG.Warn("No valid key found");
                                continue;
                            }

                            // Only the first non-"__" property is read; if its value is not an
                            // object the cast throws and the dataclass is skipped.
                            JObject dataClassContent = (JObject)dataClassJSON[key];

                            // Get dataclass version and attempt to grab its definition
                            string version = dataClassContent.Value<string>("V");
                            // Filled by the version lookup; the field list that the loop below
                            // walks in order.
                            List<HPAppFieldMetadata> fieldMetadataDefinitions;

                            HPAppDataClassMetadata dataClassMetadataDefinition;

                            // The key must be a dataclass that survived metadata loading and
                            // configuration filtering.
                            if (!metadata.DataClasses.TryGetValue(key, out dataClassMetadataDefinition))
                            {
                                throw new Exception(string.Format("No metadata for class ID {0} exists", key));
                            }

                            // The "V" value from the entry, e.g. "1.0", must match a version
                            // loaded from a metadata file for this key.
                            if (!dataClassMetadataDefinition.FieldsByVersion.TryGetValue(version, out fieldMetadataDefinitions))
                            {
                                throw new Exception(String.Format("No metadata for class ID {0} and version {1} exists", key, version));
                            }

                            // A fresh instance for each entry, carrying key, session and app name,
                            // with field values added as they pass validation.
                            HPAppsBaseDataClass dataClass = new HPAppsBaseDataClass();
                            dataClass.Key = key;
                            dataClass.AppSession = appSession;
                            dataClass.AppName = metadata.AppName;

                            // Iterate through each field and validate the type according to the metadata
                            // Parse when necessary, throw an exception if the type is not a valid one
                            foreach (HPAppFieldMetadata metaField in fieldMetadataDefinitions)
                            {
                                // Lowercasing makes "Integer", "INTEGER" and "integer" all equal.
                                string expectedFieldType = metaField.Type.ToLower(); // Normalize everything using lower case strings
                                if (expectedFieldType == "integer")
                                {
                                    try
                                    {
                                        // A missing property yields null; a value Json.NET cannot
                                        // convert to int throws and is rewrapped with the field
                                        // ID.
                                        int? value = dataClassContent.Value<int?>(metaField.ID);
                                        if (value == null && !metaField.Nullable)
                                        {
                                            // The single string fills the parameter-name slot of
                                            // ArgumentNullException, so the logged text is the
                                            // framework's null-argument message followed by this
                                            // string.
                                            throw new ArgumentNullException("Field can't be null");
                                        }
                                        // A nullable field that is absent is stored as null.
                                        // Fields is a Dictionary, so a definition listing the same
                                        // ID twice makes every entry of that class fail here.
                                        dataClass.Fields.Add(metaField.ID, value);
                                    }
                                    catch (Exception e)
                                    {
                                        // Provide details about which field was incorrect, use optional message from the inner exception for cleaner output
                                        throw new Exception("For integer field with ID " + metaField.ID + ": " + e.Message);
                                    }
                                    // Each recognized type ends with continue, so the unknown-type
                                    // throw at the bottom is reached only when no branch matched.
                                    continue;
                                }

                                if (expectedFieldType == "long")
                                {
                                    try
                                    {
                                        // Same null and conversion rules as the integer branch,
                                        // with a 64-bit result.
                                        long? value = dataClassContent.Value<long?>(metaField.ID);
                                        if (value == null && !metaField.Nullable)
                                        {
                                            throw new ArgumentNullException("Field can't be null");
                                        }
                                        dataClass.Fields.Add(metaField.ID, value);
                                    }
                                    catch (Exception e)
                                    {
                                        // Provide details about which field was incorrect, use optional message from the inner exception for cleaner output
                                        throw new Exception("For long field with ID " + metaField.ID + ": " + e.Message);
                                    }
                                    continue;
                                }

                                if (expectedFieldType == "double")
                                {
                                    try
                                    {
                                        // Same null and conversion rules as the integer branch,
                                        // with a double result.
                                        double? value = dataClassContent.Value<double?>(metaField.ID);
                                        if (value == null && !metaField.Nullable)
                                        {
                                            throw new ArgumentNullException("Field can't be null");
                                        }
                                        dataClass.Fields.Add(metaField.ID, value);
                                    }
                                    catch (Exception e)
                                    {
                                        // Provide details about which field was incorrect, use optional message from the inner exception for cleaner output
                                        throw new Exception("For double field with ID " + metaField.ID + ": " + e.Message);
                                    }
                                    continue;
                                }

                                // Unlike the numeric types, a null nullable datetime adds no entry
                                // to Fields at all.
                                if (expectedFieldType == "datetime")
                                {
                                    try
                                    {
                                        string value = dataClassContent.Value<string>(metaField.ID);
                                        if (value == null && !metaField.Nullable)
                                        {
                                            throw new ArgumentNullException("Field can't be null");
                                        }

                                        if(value != null)
                                        {
                                            // The text must be exactly eight date digits, a
                                            // literal T, then six time digits; any other layout
                                            // throws and the dataclass is rejected. The result is
                                            // read as local time.
                                            DateTime realDateTime = DateTime.ParseExact(value, "yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
                                            dataClass.Fields.Add(metaField.ID, realDateTime);
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        // Provide details about which field was incorrect, use optional message from the inner exception for cleaner output
                                        throw new Exception("For datetime field with ID " + metaField.ID + ": " + e.Message);
                                    }
                                    continue;
                                }

                                // The match is not anchored, so any type containing "varchar(N)"
                                // takes this branch; e.g. "varchar(64)" yields 64.
                                if ((varcharMatch = varcharRegex.Match(expectedFieldType)).Success)
                                {
                                    try
                                    {
                                        int varcharDefinedLength;
                                        // Parsing fails only when the digits overflow int; the
                                        // field is then neither validated nor added, and no error
                                        // is raised.
                                        if (int.TryParse(varcharMatch.Groups["VarcharAmount"].Value, out varcharDefinedLength))
                                        {
                                            // A definition such as varchar(300) makes every entry
                                            // of that version fail here.
                                            if (varcharDefinedLength > 256)
                                            {
                                                throw new ArgumentException("Maximum varchar length allowed is 256");
                                            }

                                            string value = dataClassContent.Value<string>(metaField.ID);

                                            if (value == null && !metaField.Nullable)
                                            {
                                                // Unlike the numeric branches this throws
                                                // ArgumentException, so the text appears as written
                                                // after the field ID prefix.
                                                throw new ArgumentException("Required VarChar fields can't be null");
                                            }

                                            if (value != null)
                                            {
                                                // Over-long text is truncated rather than rejected,
                                                // e.g. 300 characters under varchar(64) keep the
                                                // first 64.
                                                value = value.Substring(0, Math.Min(value.Length, varcharDefinedLength));
                                                dataClass.Fields.Add(metaField.ID, value);
                                            }
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        // Provide details about which field was incorrect, use optional message from the inner exception for cleaner output
                                        throw new Exception("For varchar field with ID " + metaField.ID + ": " + e.Message);
                                    }
                                    continue;
                                }

                                // Type names outside the five handled forms reject the whole
                                // dataclass.
                                throw new Exception("For field with ID " + metaField.ID + ": type '" + metaField.Type + "' not recognized as valid");
                            }

                            // Save the dataclass
                            dataClassCollector.Collect(this, dataClass, true);
                            // Counts only dataclasses handed to the collector, for the summary
                            // line below.
                            validEventCount++;
                        }
                        catch (Exception ex){
                            // Recorded in the app's data-folder log as well as the main log,
                            // naming the file and the cause.
                            string message = string.Format("File '{0}' has an incorrect dataclass = {1}", file.Name, ex.Message);
                            LogMessage(MessageLevel.ERROR, _baseDataClassDirectory, metadata.AppName, message);
                            LOG.WarnFormat(message);
                        }
                    }
                }
            }
            catch(Exception ex){
                // Reached when the structure is wrong; later events in the same file are not read.
                string message = string.Format("File '{0}' is not a valid JSON = {1}", file.Name, ex.Message);
                LogMessage(MessageLevel.ERROR, _baseDataClassDirectory, metadata.AppName, message);
                LOG.WarnFormat(message);
            }   

            // Show message about total collected events from this file 
            if (validEventCount > 0)
            {
                // Written only when at least one dataclass from this file was collected.
                LogMessage(MessageLevel.INFO, _baseDataClassDirectory, metadata.AppName, string.Format("Collected {0} events from file {1}", validEventCount, file.Name));
            }

            // Handle Cleanup / Backup
            HandleFileCollectionCleanup(file, metadata.AppName);
        }

        /// <summary>
        /// In test mode the file is first copied to the backup folder for its app; a failed copy is
        /// only warned about and the deletion still happens. Delete errors are not caught in this
        /// method.
        /// </summary>
        private static void HandleFileCollectionCleanup(FileInfo file, string appName)
        {
            if (TestingProperties.Instance.TestMode)
            {
                // Create backup of collected files on the test mode
                try
                {
                    LOG.DebugFormat("Test Mode enabled. Creating backup for file [{0}] from app [{1}]", file.Name, appName);
                    // Backups are kept per app under the fixed backup root.
                    var appBackupFolderName = Path.Combine(ExternalAppsConstants.BACKUP_BASE_FOLDER, appName);

                    if (!Directory.Exists(appBackupFolderName))
                    {
                        LOG.DebugFormat("Backup folder [{0}] does not exist.", appBackupFolderName);
                        Directory.CreateDirectory(appBackupFolderName);
                        LOG.DebugFormat("Backup folder was created and it is ready to be used");
                    }

                    var backupFileName = Path.Combine(appBackupFolderName, file.Name);

                    // Overwrite is on, so a later file with the same name replaces the earlier
                    // backup.
                    File.Copy(file.FullName, backupFileName, true);
                    LOG.DebugFormat("File was copied as a backup to the folder [{0}]", backupFileName);
                }
                catch (Exception e)
                {
                    LOG.WarnFormat("Unable to create backup for the file. Reason: {0}", e.Message);
                }
            }

            // Delete the original collected file
            LOG.DebugFormat("Removing file [{0}] from app [{1}]", file.Name, appName);
            file.Delete();
        }

        /// <summary>
        /// Reads the whole file and decrypts it with CryptoUtils; any read or decrypt error is
        /// logged and turned into null, which both callers treat the same as empty content.
        /// </summary>
        private string GetContentFromFile(string fileFullName)
        {
            try
            {
                string fileEncryptedContent = File.ReadAllText(fileFullName);
                string fileContent = CryptoUtils.DecryptString(fileEncryptedContent);
                LOG.DebugFormat("File [{0}] successfully decrypted.", fileFullName);
                return fileContent;
            }
            catch (Exception e)
            {
                LOG.WarnFormat("Unable to decrypt the file. Reason: {0}", e.Message);
                return null;
            }
        }

        /// <summary>
        /// Every file in the app folder is returned, except the __messages.log written by
        /// LogMessage; a missing app folder is created.
        /// </summary>
        private List<FileInfo> GetFilesForApp(HPAppMetadata app)
        {
            // The app's data folder is named after its metadata folder name.
            DirectoryInfo appDirectory = new DirectoryInfo(Path.Combine(_baseDataClassDirectory.FullName, app.AppName));
            List<FileInfo> files = new List<FileInfo>();

            // DirectoryInfo.Create does nothing when the folder exists, so a first run for a new
            // app leaves an empty folder and finds no files.
            appDirectory.Create();
            // The log file that LogMessage writes into this same folder is excluded so it is never
            // read as event data.
            foreach (FileInfo file in appDirectory.GetFiles().Where(x => x.Name != "__messages.log"))
            {
                files.Add(file);

                LOG.DebugFormat("File '{0}' has already been added for processing", file.Name);
            }

            // The count includes files later skipped by the quota.
            LogMessage(MessageLevel.INFO, _baseDataClassDirectory, app.AppName, String.Format("Found {0} new files", files.Count));

            return files;
        }

        /// <summary>
        /// Each subfolder of the metadata root is one app named after the folder, and each file
        /// inside holds one version of one dataclass. V and DT definitions are appended to each
        /// version's field list, so every event entry must carry them.
        /// </summary>
        private List<HPAppMetadata> GetAppsMetadata()
        {
            List<HPAppMetadata> metadatas = new List<HPAppMetadata>();
            LOG.Info("Checking directory " + _baseMetadataDirectory);
            // Enumerate over all defined app metadata folders, ensure that the folder exists first
            if (!_baseMetadataDirectory.Exists)
            {
                LOG.WarnFormat("Unable to find the metadata [{0}] folder.", _baseMetadataDirectory.FullName);
                return metadatas;
            }

            // Only direct subfolders are read; files at the root and deeper folders are ignored.
            foreach (DirectoryInfo appDirectory in _baseMetadataDirectory.GetDirectories())
            {
                LOG.Info("Checking subdirectory " + appDirectory.FullName);
                HPAppMetadata metadata = new HPAppMetadata();
                // This name is what configuration entries are matched against and what names the
                // app's data and backup folders.
                metadata.AppName = appDirectory.Name;

                // Parse each dataclass definition inside the app folder and ensure that none is null
                foreach (FileInfo metadataFile in appDirectory.GetFiles())
                {
                    LOG.DebugFormat("Processing file {0}", metadataFile);

                    string fileContent = GetContentFromFile(metadataFile.FullName);

                    // Checks if the file decryption was successful, if not skip to the next file
                    if (string.IsNullOrEmpty(fileContent))
                    {
                        LOG.WarnFormat("Encrypted content was not understood for app {0} in file {1}", metadata.AppName, metadataFile.Name);
                        continue;
                    }

                    HPAppDataClassJsonMetadata jsonMetadata;
                    HPAppDataClassMetadata dataClassMetadata;

                    try
                    {
                        // A null result or a null Fields list throws below and is caught, so the
                        // file is skipped.
                        jsonMetadata = JsonConvert.DeserializeObject<HPAppDataClassJsonMetadata>(fileContent);

                        // Double check for required fields
                        if (jsonMetadata.Fields.Exists(field => field.ID == "V"))
                        {
                            // Defining V or DT here would clash with the injected pair, so such a
                            // file is rejected.
                            throw new ArgumentException("The version (V) field is automatically added by Touchpoint Analytics Client");
                        }
                        if (jsonMetadata.Fields.Exists(field => field.ID == "DT"))
                        {
                            throw new ArgumentException("The datetime (DT) field is automatically added by Touchpoint Analytics Client");
                        }

                        // Inject special fields
                        jsonMetadata.Fields.Add(new HPAppFieldMetadata() { ID = "V", Name = "Version", Nullable = false, Type = "varchar(8)" });
                        // Example: a definition with three fields ends up with five, so event
                        // entries need a V of up to eight characters (longer is truncated) and a
                        // DT in the datetime layout.
                        jsonMetadata.Fields.Add(new HPAppFieldMetadata() { ID = "DT", Name = "DateTime", Nullable = false, Type = "datetime" });
                    }
                    catch (Exception e)
                    {
                        // The message goes to the app's folder under the metadata root, not the
                        // data root.
                        string message = String.Format("Metadata file {0} is not properly formatted: {1}\n{2}", metadata.AppName, e.Message, e.StackTrace);
                        LOG.Warn(message);
                        LogMessage(MessageLevel.ERROR, _baseMetadataDirectory, metadata.AppName, message);
                        continue;
                    }

                    // Check if the dataclass already exists, otherwise just create it
                    if (!metadata.DataClasses.TryGetValue(jsonMetadata.Key, out dataClassMetadata))
                    {
                        // Several files can define versions of the same key; the first one loaded
                        // sets the Name.
                        dataClassMetadata = new HPAppDataClassMetadata();
                        dataClassMetadata.Key = jsonMetadata.Key;
                        dataClassMetadata.Name = jsonMetadata.Name;
                        metadata.DataClasses[jsonMetadata.Key] = dataClassMetadata;
                    }

                    // The key is already registered before this check, so an app whose only file
                    // lacks a version is still kept, and every entry for that key then fails the
                    // version lookup.
                    if (string.IsNullOrEmpty(jsonMetadata.Version))
                    {
                        LOG.WarnFormat("Dataclass {0} should define a dataclass version (version)", jsonMetadata.Name);
                        continue;
                    }

                    // The list passed in already holds the injected V and DT fields.
                    dataClassMetadata.FieldsByVersion.Add(jsonMetadata.Version, jsonMetadata.Fields);
                    LogMessage(MessageLevel.INFO, _baseMetadataDirectory, metadata.AppName, String.Format("Loaded version {0} for {1} - {2} with {3} total fields", jsonMetadata.Version, dataClassMetadata.Key, dataClassMetadata.Name, dataClassMetadata.FieldsByVersion[jsonMetadata.Version].Count));
                }

                // Only apps with at least one dataclass definition are kept
                if (metadata.DataClasses.Count > 0)
                {
                    // Apps without any dataclass are left out, so their data folders are never
                    // scanned.
                    metadatas.Add(metadata); 
                }
                else
                {
                    LogMessage(MessageLevel.WARN, _baseMetadataDirectory, metadata.AppName, "Unable to find metadata definition");
                }
            }

            return metadatas;
        }

        /// <summary>
        /// The baseDirectory argument chooses whether the note lands under the metadata root or the
        /// data root. Each line holds a timestamp, the level right-aligned to five characters (e.g.
        /// " INFO") and the message.
        /// </summary>
        private void LogMessage(MessageLevel level, DirectoryInfo baseDirectory, string appName, string message)
        {
            // Each app folder gets its own __messages.log; the folder is created when missing.
            Directory.CreateDirectory(Path.Combine(baseDirectory.FullName, appName));
            File.AppendAllText(Path.Combine(baseDirectory.FullName, appName, "__messages.log"), String.Format("{0:yyy-MM-dd HH:mm:ss} {1,5} {2}{3}", DateTime.Now, level.ToString(), message, Environment.NewLine));
        }

        /// <summary>
        /// Only used to label lines in __messages.log.
        /// </summary>
        private enum MessageLevel
        {
            INFO, WARN, ERROR
        }
    }

    /// <summary>
    /// Every property here is marked JsonIgnore, so serialized output comes only from
    /// HPAppsJsonConverter.
    /// </summary>
    [JsonConverter(typeof(HPAppsJsonConverter))]
    [DataClassKey("10.X")]
    class HPAppsBaseDataClass : DataClass, IDataClassKeyOverrider
    {
        public HPAppsBaseDataClass() : base()
        {
            // Initialized here so the provider can add field values straight away.
            this.Fields = new Dictionary<string, object>();
        }

        /// <summary>
        /// The provider never assigns this; the event time travels in Fields under DT.
        /// </summary>
        [JsonIgnore]
        public override DateTime DateTime { get; set; }

        /// <summary>
        /// Field values keyed by metadata field ID, in the order the metadata lists them.
        /// </summary>
        [JsonIgnore]
        public Dictionary<String, Object> Fields { get; set; }

        /// <summary>
        /// The dataclass key read from the event entry.
        /// </summary>
        [JsonIgnore]
        public String Key { get; set; }

        /// <summary>
        /// Session details taken from the event that contained this dataclass.
        /// </summary>
        [JsonIgnore]
        public AppSession AppSession { get; set; }

        /// <summary>
        /// Set from the metadata folder name of the app being collected.
        /// </summary>
        [JsonIgnore]
        internal String AppName { get; set; }

    }

    /// <summary>
    /// A HistoryFile tied to the name "HPApps"; only the maximum size varies per instance.
    /// </summary>
    internal class HPAppsHistoryFileFacade : HistoryFile
    {
        private static List<FileInfo> _appsFiles = new List<FileInfo>();

        /// <summary>
        /// Passes null for the first two base arguments and fixes the name to "HPApps".
        /// </summary>
        public HPAppsHistoryFileFacade(int maxFileSize) : base(null, null, "HPApps", maxFileSize)
        {
        }
    }
}
