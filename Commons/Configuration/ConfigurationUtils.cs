using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using log4net;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Configuration
{
    /// <summary>
    /// Reads structured values of the configuration.
    /// </summary>
    public static class ConfigurationUtils
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ConfigurationUtils));
        private static readonly Regex EXTERNAL_APP_CONFIG = new Regex(@"^(?<name>.+?),(?<id>\d+\.\d+),(?<size>\d+)$");

        /// <summary>
        /// What an external app may send: one data class and a daily size.
        /// </summary>
        public class AppConfig
        {
            /// <summary>
            /// The app's name, as its folder is named.
            /// </summary>
            public string Name { get; set; }

            /// <summary>
            /// Id of the data class the app may send, e.g. "10.5".
            /// </summary>
            public string DataClassID { get; set; }

            /// <summary>
            /// Most data the app may have collected per day, in KB.
            /// </summary>
            public long MaxCollectionSize { get; set; }
        }

        /// <summary>
        /// Parses entries "name,dataClassId,maxKbPerDay" (e.g. "MyApp,10.5,500"); an entry in
        /// another form is logged and left out. Null gives an empty list.
        /// </summary>
        public static List<AppConfig> ParseExternalAppConfigs(List<string> entries)
        {
            var result = new List<AppConfig>();
            foreach (var entry in entries ?? new List<string>())
            {
                var match = EXTERNAL_APP_CONFIG.Match(entry ?? string.Empty);
                if (!match.Success)
                {
                    LOG.WarnFormat("External app configuration '{0}' is not name,dataClassId,maxKbPerDay", entry);
                    continue;
                }
                result.Add(new AppConfig
                {
                    Name = match.Groups["name"].Value,
                    DataClassID = match.Groups["id"].Value,
                    MaxCollectionSize = long.Parse(match.Groups["size"].Value, CultureInfo.InvariantCulture)
                });
            }
            return result;
        }
    }
}
