using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces
{
    /// <summary>
    /// Receives the data classes a provider produces while it runs.
    /// </summary>
    public interface IDataClassCollector
    {
        /// <summary>
        /// Takes one new data class of <paramref name="provider"/>. When <paramref name="canPublish"/>
        /// is false the record is kept in the provider's history but not sent.
        /// </summary>
        void Collect<T>(Provider provider, T dataClass, bool canPublish = true) where T : DataClass;
    }
}
