// Stand-in for Amazon.CognitoIdentity.Model.GetIdRequest of the AWSSDK.CognitoIdentity package (not served here).
using Amazon.Runtime;

namespace Amazon.CognitoIdentity.Model
{
    /// <summary>
    /// Asks for an identity in an identity pool.
    /// </summary>
    public class GetIdRequest : AmazonWebServiceRequest
    {
        /// <summary>
        /// The pool, "region:guid".
        /// </summary>
        public string IdentityPoolId { get; set; }
    }
}
