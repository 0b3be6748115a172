using System.Runtime.InteropServices;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// The session of the user at this machine's console.
    /// </summary>
    public static class InteractiveProcess
    {
        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        /// <summary>
        /// The id of the console session (0xFFFFFFFF when none is attached). Throws where kernel32
        /// does not exist (off Windows).
        /// </summary>
        public static uint GetActiveSessionId()
        {
            return WTSGetActiveConsoleSessionId();
        }
    }
}
