/*
 * Sends one record to a Kinesis stream over plain HTTPS and reports how the call went. PutRecord
 * serializes the request to JSON and hands it to the private PUT method, which builds a fresh
 * HttpClient for that call, optionally routed through a proxy, and sends the body to ServiceURL.
 * PUT returns the x-amzn-RequestId header and the status code, and gives back the body only on
 * success. PutRecord parses that body only on 200 OK, then stamps the request id and status onto
 * the result. ServiceURL and Timeout are the only instance state, and ServiceURL must be set
 * before PutRecord is called.
 */
namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud.Amazon
{
    using log4net;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Diagnostics;
    using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
    using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;

    /// <summary>
    /// Json.NET serializes this with the property names as they stand, and Data is sent exactly as
    /// given, so callers must base64-encode it themselves.
    /// </summary>
    public class KinesisPutRecordRequest
    {
        /// <summary>
        /// base64 encoded
        /// </summary>
        public string Data { get; set; } //<-byte[] in aws sdk; string in http client

        /// <summary>
        /// Supports ascii hyphen characters
        /// </summary>
        public string PartitionKey { get; set; }
    }

    /// <summary>
    /// Body fields come from the JSON reply on 200 OK; HttpStatusCode and RequestId come from the
    /// HTTP response itself.
    /// </summary>
    public class KinesisPutRecordResponse
    {
        public HttpStatusCode HttpStatusCode { get; set; }
        public string SequenceNumber { get; set; }//unusably large
        public string ShardId { get; set; }
        public string RequestId { get; set; }
    }

    /// <summary>
    /// AWS Client HTTP supporting basic Aws Kinesis ops
    /// </summary>
    public class AwsKinesisHttpClient
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(AwsKinesisHttpClient));
        public static readonly string ProviderName = "AwsKinesisHttpClient";

        /// <summary>
        /// Runs once before first use and changes the process-wide ServicePointManager; the |=
        /// keeps any protocols that were already enabled.
        /// </summary>
        static AwsKinesisHttpClient()
        {
            //Supported Security Protocol on Windows 7 SP1 or greater OS
            System.Net.ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// for example:
        /// https://{api-id}.execute-api.{region}.amazonaws.com/{stage}/streams/{stream}/record
        /// </summary>
        public string ServiceURL { get; set; }

        /// <summary>
        /// Copied onto each per-call HttpClient; when it elapses, the PUT call throws rather than
        /// returning a status.
        /// </summary>
        public TimeSpan Timeout { get; set; } = TimeSpan.FromMinutes(5);

        #region Amazon operators

        /// <summary>
        /// Explicit util method for putting a record in an existing Kinesis stream
        /// </summary>
        public KinesisPutRecordResponse PutRecord(KinesisPutRecordRequest putRequest, string authToken, string proxy, bool bAuth = false)
        {
            // Starting from an empty object means that a non-OK status or a parse failure still
            // returns a result, with only RequestId and HttpStatusCode filled in.
            var deliveryStreamResponse = new KinesisPutRecordResponse();

            var responseString = String.Empty;

            // Network errors and timeouts are not caught here, so they propagate out of PutRecord.
            var response = this.PUT(JsonConvert.SerializeObject(putRequest), authToken, proxy, out responseString, bAuth);
            // Only exactly 200 is parsed; another success code such as 201 leaves the body fields
            // empty even though PUT read the body.
            if (response.Item2 == HttpStatusCode.OK)
            {
                try
                {
                    deliveryStreamResponse = JsonConvert.DeserializeObject<KinesisPutRecordResponse>(responseString);
                }
                catch (Exception ex)
                {
                    string msg = "AwsKinesisHttpClient PutRecord error parsing response: , " + responseString + ", Exception: " + ex.Message;
                    if (ex.InnerException != null)
                        msg += ", Inner Exception: " + ex.InnerException.Message;
                    EventLogUtils.WriteEntryInEvents(msg, EventLogEntryType.Information, WindowsEventCodes.GENERIC_NETWORKING_CODE, ProviderName, EventLogEntryType.Error);
                }
            }

            // These are set after parsing, so the header and status values replace anything the
            // body supplied.
            deliveryStreamResponse.RequestId = response.Item1;
            deliveryStreamResponse.HttpStatusCode = response.Item2;
            return deliveryStreamResponse;
        }

        /// <summary>
        /// Returns the request id, which is empty when the header is absent, together with the
        /// status code; the body is passed out only for success codes.
        /// </summary>
        private Tuple<string, System.Net.HttpStatusCode> PUT(string content, string authToken, string proxy, out string responseString, bool bAuth = false)
        {
            responseString = "";

            // A new handler and client are made and disposed on every call, so no connections are
            // reused between records.
            using (HttpClientHandler handler = new HttpClientHandler())
            {
                if (!String.IsNullOrEmpty(proxy))
                {
                    WebProxy webproxy = new WebProxy(proxy);
                    webproxy.BypassProxyOnLocal = false;

                    // When bAuth is set, the proxy receives the current process's default
                    // credentials; otherwise no proxy credentials are set.
                    if (bAuth == true)
                    {
                        webproxy.UseDefaultCredentials = true;
                        webproxy.Credentials = CredentialCache.DefaultCredentials;
                    }
                    handler.Proxy = webproxy;
                    handler.UseProxy = true;
                }

                using (HttpClient client = new HttpClient(handler))
                {
                    client.Timeout = this.Timeout;

                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    // The token is sent verbatim as the Authorization value, with no scheme prefix
                    // added.
                    if (!String.IsNullOrEmpty(authToken))
                    {
                        //Add the authToken if any
                        client.DefaultRequestHeaders.Add("Authorization", authToken);
                    }
                    var stringContent = new StringContent(content, Encoding.UTF8, "application/json");
                    // Blocks the calling thread until the response arrives or the Timeout elapses.
                    using (var httpResponse = client.PutAsync(this.ServiceURL, stringContent).GetAwaiter().GetResult())
                    {
                        if (httpResponse.IsSuccessStatusCode)
                        {
                            responseString = httpResponse.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        }

                        // RequestId gets set by AWS Api Gateway
                        string awsReqId = String.Empty;

                        IEnumerable<string> requestId;
                        if (httpResponse.Headers.TryGetValues("x-amzn-RequestId", out requestId))
                        {
                            // If the header appears more than once, only its first value is kept.
                            awsReqId = requestId.First();
                        }

                        return Tuple.Create(awsReqId, httpResponse.StatusCode);
                    }
                }
            }

        }
        #endregion
    }
}
