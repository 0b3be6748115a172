using IXVEVO.TouchpointAnalyticsClient.API.Cloud.Amazon;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;

namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud
{
    /// <summary>
    /// AWS settings handed to ConnectionBuilder for the Kinesis client.
    /// </summary>
    public class CloudProperties : IAmazonProperties
    {
        /// <summary>
        /// The default AWS rengion for TouchPoint Dashboard.
        /// </summary>
        public string AwsRegionEndpoint => "us-west-2";

        /// <summary>
        /// The cognito identity the application will be using.
        /// </summary>
        public string AwsCognitoIdentityPool => CryptoUtils.DecryptWithXor(TaConfigurationFile.Instance.ReadString("transfer.cognitoIdentityPool"), typeof(CryptoUtils).FullName);
    }

}
