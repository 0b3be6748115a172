namespace IXVEVO.TouchpointAnalyticsClient.Commons.HttpInterface
{
    /// <summary>
    /// A component that does its network work in the background.
    /// </summary>
    public interface IHttpInterface
    {
        /// <summary>
        /// Entry point of the background worker.
        /// </summary>
        void WebWorker();
    }
}
