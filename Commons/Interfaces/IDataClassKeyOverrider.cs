namespace IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces
{
    /// <summary>
    /// A data class whose record key is chosen per instance (e.g. the external apps' records,
    /// keyed by their metadata id such as "10.5"), in place of its
    /// <see cref="Objects.Attributes.DataClassKeyAttribute"/>.
    /// </summary>
    public interface IDataClassKeyOverrider
    {
        /// <summary>
        /// The record key of this instance.
        /// </summary>
        string Key { get; }
    }
}
