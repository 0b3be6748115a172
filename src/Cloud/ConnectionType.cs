namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud
{
    /// <summary>
    /// Enum with supported types of connections
    /// </summary>
    public enum ConnectionType
    {
        /// <summary>
        /// Amazon kinesis connection
        /// </summary>
        AMAZON_KINESIS,
        /// <summary>
        /// Amazon S3 connection
        /// </summary>
        AMAZON_S3,
        /// <summary>
        /// Hadoop Impala over hive thrift
        /// </summary>
        APOLLO,
        /// <summary>
        /// IXVEVO proprietary protocols
        /// </summary>
        HP_CLOUD,
        /// <summary>
        /// Hadoop HDFS
        /// </summary>
        HDFS,
        /// <summary>
        /// Invalid connection
        /// </summary>
        INVALID
    }
}
