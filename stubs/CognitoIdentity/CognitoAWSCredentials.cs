// Stand-in for Amazon.CognitoIdentity.CognitoAWSCredentials of the AWSSDK.CognitoIdentity package (not served here).
using System;
using System.Threading.Tasks;
using Amazon.Runtime;

namespace Amazon.CognitoIdentity
{
    /// <summary>
    /// Unauthenticated identity-pool credentials: an identity from GetId, then temporary credentials
    /// for it from GetCredentialsForIdentity, kept until shortly before they expire.
    /// </summary>
    public class CognitoAWSCredentials : AWSCredentials
    {
        private static readonly TimeSpan RenewBeforeExpiry = TimeSpan.FromSeconds(30);

        private readonly AmazonCognitoIdentityClient _client;
        private readonly object _sync = new object();
        private string _identityId;
        private ImmutableCredentials _credentials;
        private DateTime _expiration;

        /// <summary>
        /// The pool is reached in the given region (or at the AWS_ENDPOINT_URL override).
        /// </summary>
        public CognitoAWSCredentials(string identityPoolId, RegionEndpoint region)
        {
            IdentityPoolId = identityPoolId;
            _client = new AmazonCognitoIdentityClient(null, new AmazonCognitoIdentityConfig { RegionEndpoint = region });
        }

        /// <summary>
        /// The identity pool, "region:guid".
        /// </summary>
        public string IdentityPoolId { get; private set; }

        /// <summary>
        /// Drops the identity and credentials held and gets a new identity from the pool.
        /// </summary>
        public Task RefreshIdentityAsync()
        {
            return Task.Run(() =>
            {
                lock (_sync)
                {
                    _credentials = null;
                    _identityId = _client.GetId(new Model.GetIdRequest { IdentityPoolId = IdentityPoolId }).IdentityId;
                }
            });
        }

        /// <summary>
        /// The credentials held, or new ones (and an identity first if none is held) when they are
        /// missing or about to expire. Failures of the calls are thrown.
        /// </summary>
        public override ImmutableCredentials GetCredentials()
        {
            lock (_sync)
            {
                if (_credentials == null || DateTime.UtcNow >= _expiration - RenewBeforeExpiry)
                {
                    if (_identityId == null)
                    {
                        _identityId = _client.GetId(new Model.GetIdRequest { IdentityPoolId = IdentityPoolId }).IdentityId;
                    }
                    _credentials = _client.GetCredentialsForIdentity(_identityId, out _expiration);
                }
                return _credentials.Copy();
            }
        }
    }
}
