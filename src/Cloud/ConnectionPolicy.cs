namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud
{
    /// <summary>
    /// Enum to differentiate between different connection policies
    /// </summary>
    public enum ConnectionPolicy
    {
        /// <summary>
        /// Members share names with ConnectionType values but not their numeric values.
        /// </summary>
        AMAZON_KINESIS,
        APOLLO,
        HADOOP
    }
}
