using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces
{
    /// <summary>
    /// Changes the unit of a provider run before it is stored and sent.
    /// </summary>
    public interface IUnitTransformer
    {
        /// <summary>
        /// Changes <paramref name="unit"/> in place.
        /// </summary>
        void Transform(Unit unit);
    }
}
