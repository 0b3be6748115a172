// Stand-in for IClientConfig.DetermineServiceURL(), which AWSSDK.Core 4 no longer has; shipped with the
// AWSSDK.CognitoIdentity stand-in because the callers import this namespace.
using Amazon.Runtime;
using Amazon.Runtime.Endpoints;

namespace Amazon.CognitoIdentity
{
    /// <summary>
    /// The service URL of a client configuration, as the SDK resolves it for a request.
    /// </summary>
    public static class ClientConfigExtensions
    {
        /// <summary>
        /// The URL the SDK sends a request of this configuration to, with ServiceURL and the
        /// AWS_ENDPOINT_URL overrides applied.
        /// </summary>
        public static string DetermineServiceURL(this IClientConfig config)
        {
            return config.DetermineServiceOperationEndpoint(new ServiceOperationEndpointParameters(new AnyRequest())).URL;
        }

        /// <summary>
        /// A request naming no operation, so only the configuration decides the endpoint.
        /// </summary>
        private sealed class AnyRequest : AmazonWebServiceRequest
        {
        }
    }
}
