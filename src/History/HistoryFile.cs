/*
 * Creates SerializedCache objects that keep history in JSON files under the history folder.
 * FileForProvider hands any HPAppsProvider to HPAppsHistoryFileFacade and gives every other
 * provider a file named after provider.Name with entries of its DataClassType. FileForNameAndType
 * does the same for a name and type chosen by the caller.
 */
using IXVEVO.TouchpointAnalyticsClient.API.Providers.HPApps;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using System;
using System.IO;

namespace IXVEVO.TouchpointAnalyticsClient.API.History
{
    /// <summary>
    /// This class represents a file of history.
    /// </summary>
    class HistoryFile : SerializedCache
    {
        protected HistoryFile(string path, Type itemType, string identifier, int maxFileSize) 
            : base(path, itemType, identifier, maxFileSize) { }

        /// <summary>
        /// The default of 10485760 equals 10 × 1024 × 1024 and is passed unchanged to the base
        /// class.
        /// </summary>
        public static HistoryFile FileForProvider(Provider provider, int maxFileSize = 10485760)
        {
            // This check runs first, so an HPApps provider never reaches the generic path below.
            if (provider is HPAppsProvider)
            {
                return new HPAppsHistoryFileFacade(maxFileSize);
            }
            return new HistoryFile(Path.Combine(TouchpointAnalyticsClientConstants.HistoryFolder, provider.Name + ".json"),
                provider.DataClassType, provider.Name, maxFileSize);
        }

        public static HistoryFile FileForNameAndType(string name, Type type, int maxFileSize = 10485760)
        {
            // The name is used both as the file stem and as the cache identifier.
            return new HistoryFile(Path.Combine(TouchpointAnalyticsClientConstants.HistoryFolder, name + ".json"),
                type, name, maxFileSize);
        }

    }
}
