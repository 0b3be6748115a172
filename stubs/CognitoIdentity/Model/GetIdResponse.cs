// Stand-in for Amazon.CognitoIdentity.Model.GetIdResponse of the AWSSDK.CognitoIdentity package (not served here).
using Amazon.Runtime;

namespace Amazon.CognitoIdentity.Model
{
    /// <summary>
    /// The answer to GetId; HttpStatusCode is the HTTP status of the answer.
    /// </summary>
    public class GetIdResponse : AmazonWebServiceResponse
    {
        /// <summary>
        /// The identity the pool gave out.
        /// </summary>
        public string IdentityId { get; set; }
    }
}
