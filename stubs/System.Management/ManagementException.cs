// Stand-in for System.Management.ManagementException (WMI), which Mono does not implement.
using System;

namespace System.Management
{
    /// <summary>
    /// A WMI error, with WMI's message ("Invalid query ", "Invalid class ", "Not found ").
    /// </summary>
    public class ManagementException : SystemException
    {
        /// <summary>
        /// An error with <paramref name="message"/>.
        /// </summary>
        public ManagementException(string message) : base(message)
        {
        }
    }
}
