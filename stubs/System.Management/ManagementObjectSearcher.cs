// Stand-in for System.Management.ManagementObjectSearcher (WMI), which Mono does not implement.
using System;

namespace System.Management
{
    /// <summary>
    /// Runs a WQL query. The query is parsed and answered from this machine when the result is
    /// enumerated, as WMI reports a bad query or class only then.
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _query;

        /// <summary>
        /// A searcher for <paramref name="queryString"/> in the local root\cimv2 namespace.
        /// </summary>
        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        /// <summary>
        /// The objects the query selects.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(_query);
        }

        /// <summary>
        /// Nothing is held open.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
