// Stand-in for Amazon.CognitoIdentity.AmazonCognitoIdentityConfig of the AWSSDK.CognitoIdentity package (not served here).
using Amazon.Runtime;
using Amazon.Runtime.Endpoints;
using Amazon.Runtime.Internal;
using Amazon.Util.Internal;

namespace Amazon.CognitoIdentity
{
    /// <summary>
    /// Settings of the Cognito Identity client: region, timeout and endpoint.
    /// </summary>
    public class AmazonCognitoIdentityConfig : ClientConfig
    {
        private static readonly string UserAgentString = InternalSDKUtils.BuildUserAgentString("CognitoIdentity", "4.0.0.0");

        /// <summary>
        /// Creates the settings with the SDK's standard defaults. The service id lets the SDK read the
        /// AWS_ENDPOINT_URL_COGNITO_IDENTITY and AWS_ENDPOINT_URL overrides into ServiceURL.
        /// </summary>
        public AmazonCognitoIdentityConfig()
            : base(new DefaultConfigurationProvider(new IDefaultConfiguration[]
            {
                new DefaultConfiguration { Name = DefaultConfigurationMode.Standard, RetryMode = RequestRetryMode.Standard },
            }))
        {
            ServiceId = "Cognito Identity";
        }

        /// <summary>
        /// The API version the requests speak.
        /// </summary>
        public override string ServiceVersion
        {
            get { return "2014-06-30"; }
        }

        /// <summary>
        /// The user agent sent with each request.
        /// </summary>
        public override string UserAgent
        {
            get { return UserAgentString; }
        }

        /// <summary>
        /// The service's name in region endpoints.
        /// </summary>
        public override string RegionEndpointServiceName
        {
            get { return "cognito-identity"; }
        }

        /// <summary>
        /// The configured ServiceURL (explicit, or from the endpoint environment variables) when there is
        /// one, else the public endpoint of the region.
        /// </summary>
        public override Endpoint DetermineServiceOperationEndpoint(ServiceOperationEndpointParameters parameters)
        {
            if (!string.IsNullOrEmpty(ServiceURL))
            {
                return new Endpoint(ServiceURL);
            }
            RegionEndpoint region = parameters.AlternateEndpoint ?? RegionEndpoint;
            return new Endpoint("https://cognito-identity." + region.SystemName + ".amazonaws.com/");
        }
    }
}
