using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.Json;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>
    /// One record produced by a provider or a monitor. Subclasses name their record key with
    /// <see cref="Attributes.DataClassKeyAttribute"/> and their fields with short JSON names.
    /// </summary>
    public abstract class DataClass
    {
        protected DataClass()
        {
        }

        /// <summary>
        /// Version of the record's shape; "1.0" unless the subclass says otherwise.
        /// </summary>
        [JsonProperty("V")]
        public virtual string ClassVersion
        {
            get { return "1.0"; }
        }

        /// <summary>
        /// When the record was taken, written as yyyyMMdd'T'HHmmss.
        /// </summary>
        [JsonProperty("DT")]
        [JsonConverter(typeof(TouchpointAnalyticsClientDateTimeConverter))]
        public abstract DateTime DateTime { get; set; }

        /// <summary>
        /// Sequence number of the record among the records of its type, set by the collector.
        /// </summary>
        [JsonProperty("I")]
        public int Instance { get; set; }
    }
}
