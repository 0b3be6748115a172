/*
 * Holds the metadata of an app as nested maps. The app keeps data classes by string key, and each
 * data class keeps its field lists by version string. Only the field type maps directly to JSON
 * names. The constructors create empty dictionaries, so these collections start non-null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.API.Providers.HPApps.Meta
{
    class HPAppDataClassMetadata
    {
        public HPAppDataClassMetadata()
        {
            FieldsByVersion = new Dictionary<string, List<HPAppFieldMetadata>>();
        }

        internal string Key { get; set; }

        internal string Name { get; set; }

        internal Dictionary<string, List<HPAppFieldMetadata>> FieldsByVersion { get; set; }
    }

    class HPAppFieldMetadata
    {
        [JsonProperty("id")]
        public string ID { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("nullable")]
        public bool Nullable { get; set; }
    }

    class HPAppMetadata
    {
        internal HPAppMetadata()
        {
            DataClasses = new Dictionary<string, HPAppDataClassMetadata>();
        }

        internal string AppName { get; set; }

        internal string HistoryFileName
        {
            // Built from AppName on every read: an AppName of "X" gives "HPApp-X", and a null
            // AppName gives just "HPApp-".
            get { return "HPApp-" + AppName; }
        }

        internal Dictionary<string, HPAppDataClassMetadata> DataClasses { get; set; }
    }
}
