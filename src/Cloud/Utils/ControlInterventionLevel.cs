namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils
{
    /// <summary>
    /// List of control interventions supported by Analytics
    /// </summary>
    public enum ControlInterventionLevel
    {
        /// <summary>
        /// No control. Normal user experience
        /// </summary>
        NONE,
        /// <summary>
        /// User experience is put on hold for a configurable amount of time
        /// </summary>
        HOLD,
        /// <summary>
        /// User experience is stopped/shut down until next power cycle
        /// </summary>
        STOP,
        /// <summary>
        /// User experience is uninstalled including any system changes
        /// </summary>
        UNINSTALL,
        /// <summary>
        /// User experience is disabled and cannot be re-enabled, only reinstalled
        /// </summary>
        DISABLE
    }
}
