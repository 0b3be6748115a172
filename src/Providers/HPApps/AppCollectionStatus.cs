namespace IXVEVO.TouchpointAnalyticsClient.API.Providers.HPApps
{
    /// <summary>
    /// Records when the HPApps provider last collected for one application; the comment below says
    /// the time is shared across providers.
    /// </summary>
    public class AppCollectionStatus
    {
        /// <summary>
        /// Application name.
        /// </summary>
        public string AppName { get; set; }

        /// <summary>
        /// THe Date and Time that HPApps provider last collected.
        /// The time all providers is the same.
        /// </summary>
        public System.DateTime LastCollectionDate { get; set; }
    }
}
