// Stand-in for System.Management.ManagementBaseObject / ManagementObject (WMI), which Mono does not implement.
using System;
using System.Collections.Generic;

namespace System.Management
{
    /// <summary>
    /// One WMI object: its properties by name (names are case-insensitive, as in WMI).
    /// </summary>
    public class ManagementBaseObject
    {
        private readonly IDictionary<string, object> _properties;

        internal ManagementBaseObject(IDictionary<string, object> properties)
        {
            _properties = properties;
        }

        /// <summary>
        /// The value of a property (null when WMI has none); throws "Not found" for a property the
        /// object does not have.
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                object value;
                if (propertyName == null || !_properties.TryGetValue(propertyName, out value))
                {
                    throw new ManagementException("Not found ");
                }
                return value;
            }
        }
    }

    /// <summary>
    /// An object returned by a query.
    /// </summary>
    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(IDictionary<string, object> properties) : base(properties)
        {
        }
    }
}
