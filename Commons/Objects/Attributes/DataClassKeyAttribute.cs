using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes
{
    /// <summary>
    /// The record key of a data class (e.g. "7.23"): each record is written under it in event files.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class DataClassKeyAttribute : Attribute
    {
        public DataClassKeyAttribute(string key)
        {
            Key = key;
        }

        /// <summary>
        /// The record key.
        /// </summary>
        public string Key { get; private set; }
    }
}
