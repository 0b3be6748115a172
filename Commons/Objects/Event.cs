using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>
    /// Content of an event file: {"unit": {...}, "events": [{"&lt;record key&gt;": {...}}, ...]}.
    /// A record's key is <see cref="IDataClassKeyOverrider.Key"/> when it has one, else its
    /// <see cref="DataClassKeyAttribute"/>, else its type name.
    /// </summary>
    public class Event
    {
        /// <summary>
        /// The machine the records come from.
        /// </summary>
        [JsonProperty("unit")]
        public Unit Unit { get; set; }

        /// <summary>
        /// The records.
        /// </summary>
        [JsonIgnore]
        public List<DataClass> DataClasses { get; set; }

        [JsonProperty("events")]
        private IEnumerable<Dictionary<string, DataClass>> KeyedDataClasses
        {
            get
            {
                return DataClasses == null ? null : DataClasses.Select(dataClass => new Dictionary<string, DataClass> { { KeyOf(dataClass), dataClass } });
            }
        }

        private static string KeyOf(DataClass dataClass)
        {
            var overrider = dataClass as IDataClassKeyOverrider;
            if (overrider != null && overrider.Key != null)
            {
                return overrider.Key;
            }
            var attribute = dataClass.GetType().GetCustomAttribute<DataClassKeyAttribute>(true);
            return attribute != null ? attribute.Key : dataClass.GetType().Name;
        }
    }
}
