namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud.Amazon
{
    /// <summary>
    /// Amazon information required across different modules
    /// </summary>
    public interface IAmazonProperties
    {
        /// <summary>
        /// Amazon cognito pool identifier
        /// </summary>
        string AwsCognitoIdentityPool { get; }

        /// <summary>
        /// Amazon region endpoint
        /// </summary>
        string AwsRegionEndpoint { get; }
    }
}
