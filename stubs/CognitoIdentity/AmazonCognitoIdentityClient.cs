// Stand-in for Amazon.CognitoIdentity.AmazonCognitoIdentityClient of the AWSSDK.CognitoIdentity package (not served here).
using System;
using System.IO;
using System.Net;
using System.Text;
using Amazon.CognitoIdentity.Model;
using Amazon.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Amazon.CognitoIdentity
{
    /// <summary>
    /// Calls the Cognito Identity JSON API over HttpWebRequest, so each call goes through the process's
    /// default web proxy as it is at the time of the call.
    /// </summary>
    public class AmazonCognitoIdentityClient
    {
        private readonly AmazonCognitoIdentityConfig _config;

        /// <summary>
        /// The credentials are not used: the calls made here are unsigned ones.
        /// </summary>
        public AmazonCognitoIdentityClient(AWSCredentials credentials, AmazonCognitoIdentityConfig config)
        {
            _config = config;
        }

        /// <summary>
        /// Gets a new identity from the pool. A refused call throws AmazonServiceException (with the
        /// WebException inside), a failed transport throws WebException.
        /// </summary>
        public GetIdResponse GetId(GetIdRequest request)
        {
            HttpStatusCode status;
            JObject answer = Invoke("GetId", new JObject { { "IdentityPoolId", request.IdentityPoolId } }, out status);
            return new GetIdResponse { IdentityId = (string)answer["IdentityId"], HttpStatusCode = status };
        }

        /// <summary>
        /// Gets temporary credentials for an identity; the expiry is UTC.
        /// </summary>
        internal ImmutableCredentials GetCredentialsForIdentity(string identityId, out DateTime expiration)
        {
            HttpStatusCode status;
            JToken credentials = Invoke("GetCredentialsForIdentity", new JObject { { "IdentityId", identityId } }, out status)["Credentials"];
            expiration = DateTimeOffset.FromUnixTimeMilliseconds((long)((double)credentials["Expiration"] * 1000)).UtcDateTime;
            return new ImmutableCredentials((string)credentials["AccessKeyId"], (string)credentials["SecretKey"], (string)credentials["SessionToken"]);
        }

        private JObject Invoke(string operation, JObject body, out HttpStatusCode status)
        {
            HttpWebRequest web = (HttpWebRequest)WebRequest.Create(_config.DetermineServiceURL());
            web.Method = "POST";
            web.ContentType = "application/x-amz-json-1.1";
            web.UserAgent = _config.UserAgent;
            web.Headers["X-Amz-Target"] = "AWSCognitoIdentityService." + operation;
            if (_config.Timeout.HasValue)
            {
                web.Timeout = (int)_config.Timeout.Value.TotalMilliseconds;
            }
            byte[] payload = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            try
            {
                using (Stream output = web.GetRequestStream())
                {
                    output.Write(payload, 0, payload.Length);
                }
                using (HttpWebResponse response = (HttpWebResponse)web.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    status = response.StatusCode;
                    return JObject.Parse(reader.ReadToEnd());
                }
            }
            catch (WebException ex) when (ex.Status == WebExceptionStatus.ProtocolError && ex.Response is HttpWebResponse)
            {
                // The response stays open so that callers can still read its status from the inner exception.
                HttpWebResponse refused = (HttpWebResponse)ex.Response;
                string text = new StreamReader(refused.GetResponseStream()).ReadToEnd();
                JObject error = text.TrimStart().StartsWith("{") ? JObject.Parse(text) : new JObject();
                string code = ((string)error["__type"] ?? refused.StatusCode.ToString()).Split('#')[0];
                string message = (string)error["message"] ?? (string)error["Message"] ?? ex.Message;
                throw new AmazonServiceException(operation + ": " + code + ": " + message, ex, ErrorType.Unknown, code,
                    refused.Headers["x-amzn-RequestId"], refused.StatusCode);
            }
        }
    }
}
