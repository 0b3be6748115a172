using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// A Windows access token handle (from WTSQueryUserToken), closed when released.
    /// </summary>
    public sealed class SafeTokenHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Made by the marshaller for an out parameter.
        /// </summary>
        private SafeTokenHandle()
            : base(true)
        {
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Closes the token.
        /// </summary>
        protected override bool ReleaseHandle()
        {
            return CloseHandle(handle);
        }
    }
}
