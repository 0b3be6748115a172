/*
 * Uploads one encrypted analytics file as a single Kinesis record, with a random GUID as partition
 * key. There are two routes: an HTTP route through an API Gateway endpoint, and an SDK route that
 * signs requests with Cognito identity-pool credentials. InternalUploadFile decrypts the file into
 * memory. APIGatewayPut or KinesisPut then optionally compresses it and calls
 * KinesisAPIGatewayPutRecord or KinesisPutRecordRequest. Those walk the configured proxies through
 * MRUAction: each address is tried plainly, then after a 407 as the impersonated session user and
 * with the true flag, and finally with a direct attempt. Every attempt writes its outcome into the
 * per-instance TACDevicePolicy and the static ProxyOutputDecision, so
 * CreateTACDevicePolicyInstance must run before either route, and InternalUploadFile saves the
 * policy at the end. The remaining overrides page through streams and shards or report false for
 * file operations a stream cannot perform.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using Amazon;
using Amazon.CognitoIdentity;
using Amazon.CognitoIdentity.Model;
using Amazon.Kinesis;
using Amazon.Kinesis.Model;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Handler;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Model;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using log4net;
using Newtonsoft.Json;
using TouchpointAnalyticsClientAPI.Code.Cloud.Amazon;
using TouchpointAnalyticsClientAPI.Code.Cloud.Utils;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Helper;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils;
using Enums = IXVEVO.TouchpointAnalyticsClient.Commons.Enums;

namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud.Amazon
{
    /// <summary>
    /// Cloud client in which a container is a Kinesis stream name and an upload is one PutRecord of
    /// the whole decrypted file. The file-oriented members of the base class get fixed answers,
    /// because a stream holds records rather than named files.
    /// </summary>
    public class AwsKinesisClient : CloudClient
    {
        /// <summary>
        /// SDK client created once in the constructor from the Cognito credentials and the
        /// configured region. It serves PutRecord in the SDK route and the ListStreams and
        /// ListShards paging below.
        /// </summary>
        private AmazonKinesisClient _kinesisClient;
        /// <summary>
        /// HTTP client of the API Gateway route. Its ServiceURL is reassigned on every
        /// KinesisAPIGatewayPutRecord call, to the secured URL when an auth token was obtained and
        /// to the open URL otherwise.
        /// </summary>
        private AwsKinesisHttpClient _kinesisHttpClient;
        /// <summary>
        /// Identity-pool credentials shared by the Kinesis SDK client and by every Cognito client
        /// created per attempt. Phase two of KinesisPutRecordRequest refreshes them from its second
        /// retry onward.
        /// </summary>
        private CognitoAWSCredentials _credentials;
        /// <summary>
        /// Properties handed to the constructor; the shown code reads them only there, for the
        /// identity pool id and the region name.
        /// </summary>
        private IAmazonProperties _props;

        private static readonly ILog LOG = LogManager.GetLogger(typeof (AwsKinesisClient));

        /// <summary>
        /// Event source name passed with every event-log entry this class writes.
        /// </summary>
        public static readonly string ProviderName = "APIGatewayKinesisProxy";

        /// <summary>
        /// Static, and so one object for all instances in the process. It stays null until
        /// CreateTACDevicePolicyInstance fetches it, and every put method dereferences it, so that
        /// call must come first. The routes set IsCurrentProxyPresent, HadProxyWorked,
        /// HadDirectWorked and HadNothingWorked on it.
        /// </summary>
        private static ProxyOutputDecision _proxyOutputDecision= null ;
        /// <summary>
        /// Per-instance record of the last upload: policy, proxy value, method, action, status and
        /// error. The put methods overwrite its fields attempt after attempt. After a failed upload
        /// it holds the category of the last error seen, and InternalUploadFile saves it in its
        /// finally block.
        /// </summary>
        private TACDevicePolicy _tacDevicePolicy;

        /// <summary>
        /// Prepares shared state for one upload. It fetches the decision singleton only when the
        /// static field is still null and creates a policy only when none exists, then resets
        /// Action and ActionStatus to NotSet. Policy, CurrentValue and the error fields keep the
        /// previous upload's values until this upload overwrites them, as every success and both
        /// failure paths of APIGatewayPut and KinesisPut do.
        /// </summary>
        private void CreateTACDevicePolicyInstance()
        {
            if (_proxyOutputDecision == null)
            {            
                _proxyOutputDecision = ProxyOutputDecision.GetProxyOpDecisionInstance();
            }

            if (_tacDevicePolicy == null)
            {
                _tacDevicePolicy = new TACDevicePolicy();
            }

            _tacDevicePolicy.Action = Enums.DevicePolicyEnums.ActionEnum.NotSet;
            _tacDevicePolicy.ActionStatus = Enums.DevicePolicyEnums.ActionStatusEnum.NotSet;
        }


        /// <summary>
        /// Win32 call that returns the primary token of the user logged on to the given session. It
        /// succeeds only for a caller holding the privilege to act as part of the operating system,
        /// such as a service running as LocalSystem. SetLastError = true is what lets the failure
        /// branches read a meaningful code with Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSQueryUserToken(UInt32 sessionId, out SafeTokenHandle Token);

        /// <summary>
        /// Builds both clients once per instance. Besides storing the properties, it sets the
        /// SDK-wide clock correction that every signed request of this process then uses.
        /// </summary>
        public AwsKinesisClient(IAmazonProperties props)
        {
            _props = props;

            // The Cognito credentials are bound to us-east-1 whatever region the stream lives in.
            // The Cognito client config in KinesisPutRecordRequest uses the same fixed region, so
            // both Cognito calls go to one endpoint.
            _credentials = new CognitoAWSCredentials(props.AwsCognitoIdentityPool, RegionEndpoint.USEast1);

            //Correct the clock skew (HPTAC-719)
            AWSConfigs.ManualClockCorrection = TimeUtils.GetNTPTimeDiff();

            // Only the Kinesis client follows the configured region, looked up by its system name
            // such as us-west-2. AWSConfigs.ManualClockCorrection, set just above, is process-wide
            // in the SDK and so applies to this client's signed requests as well.
            var kinesisConfig = new AwsKinesisConfig(RegionEndpoint.GetBySystemName(props.AwsRegionEndpoint));
            _kinesisClient = new AmazonKinesisClient(_credentials, kinesisConfig);
            _kinesisHttpClient = new AwsKinesisHttpClient();
            // One-minute limit for each HTTP request of the API Gateway route, matching the
            // timeout of the Cognito client config in KinesisPutRecordRequest.
            _kinesisHttpClient.Timeout = TimeSpan.FromMinutes(1);
           // A policy exists from construction. CreateTACDevicePolicyInstance still runs before
           // each upload, to reset Action and ActionStatus and to fetch the static decision
           // object.
           _tacDevicePolicy = new TACDevicePolicy();
        }

        /// <summary>
        /// SDK route, in two phases that each run at most retries times. First it looks for a proxy
        /// through which Cognito GetId answers; then it writes the record with PutRecord through
        /// the proxies and finally directly. It returns the last PutRecordResponse, which may be
        /// null or non-OK, and KinesisPut decides what that means. Whatever escapes the inner
        /// handlers is logged, and the finally block computes PolicyValue on every exit.
        /// </summary>
        private PutRecordResponse KinesisPutRecordRequest(string streamName, string callerMRUIdentity, MemoryStream data, int retries)
        {
            // Holds the last proxy list fetched by either phase. The finally block derives
            // PolicyValue from it, and it stays null when the device is offline or no lookup
            // happened.
            List<ProxyList> fullProxyList = null;
            // Assigned inside the lambda. Phase one loops while it is null, so any non-null GetId
            // result, OK or not, ends that phase. Nothing after phase one reads its content.
            GetIdResponse getIDResponse = null;

            PutRecordResponse response = null;

            // Address of the current Cognito attempt. GetCurrentValue receives it, so the policy
            // records which entry of the proxy list worked.
            string usedProxy = string.Empty;

            try
            {
                int retry = 0;

                // Used only for DetermineServiceURL in the proxy lookup and to build each GetId
                // client. Its region is fixed to us-east-1 like the credentials, and its timeout
                // matches the HTTP client's one minute.
                AmazonCognitoIdentityConfig cognitoConfig = new AmazonCognitoIdentityConfig()
                {
                    Timeout = TimeSpan.FromMinutes(1),
                    RegionEndpoint = RegionEndpoint.GetBySystemName("us-east-1"),
                };

                // A single request object serves every attempt of phase two. All retries therefore
                // carry the same random partition key and the same data stream.
                var putRequest = new PutRecordRequest
                {
                    StreamName = streamName,
                    PartitionKey = Guid.NewGuid().ToString(),
                    Data = data,
                };
                
                // An offline device makes no attempt at all: the else branch records DeviceOffline
                // and the method returns null.
                if (NetworkUtils.InternetConnectionAvailable)
                {
                    // Phase one. Because retry is pre-incremented, retries = 3 allows passes 1, 2
                    // and 3. A value of zero or less skips the phase, and phase two then also
                    // makes no attempt.
                    while (getIDResponse == null && ++retry <= retries)
                    {
                        LOG.Info("Retry : " + retry);
                        // The backoff sleep comes before every attempt, the first included.
                        // GetExponentialDuration receives the attempt number and the minimum and
                        // maximum delay in milliseconds, so each pass waits longer within those
                        // bounds.
                        Thread.Sleep(HttpHandler.GetExponentialDuration(retry, HttpHandler.MinExponentialDelayMS, HttpHandler.MaxExponentialDelayMS));

                        // The ?? turns a null list into an empty one, so the count test leads to
                        // the break below rather than a null dereference.
                        fullProxyList = Proxy.GetAllProxyURLList(cognitoConfig.DetermineServiceURL()) ?? new List<ProxyList>();

                        if (fullProxyList != null && fullProxyList.Count > 0)
                        {
                            // Marks that the current target has proxies configured, whether or not
                            // any of them turns out to work.
                            _proxyOutputDecision.IsCurrentProxyPresent = true;
                            LOG.Info("Cognito URL : " + cognitoConfig.DetermineServiceURL());
                            // The MRU file name joins the target and the caller identity; an
                            // identity X, for example, gives CognitoX.xml in the MRU folder.
                            // Compressed and plain uploads pass different identities and so keep
                            // separate proxy histories.
                            string producerID = "Cognito" + callerMRUIdentity + ".xml";
                            var mruStoreProducer = new MRUXmlFileStore<ProxyList>(Path.Combine(Commons.Properties.TouchpointAnalyticsClientConstants.MRUFolderPath, producerID));

                            // MRUAction gets the full list, a comparer for ProxyList entries and
                            // the file store, and runs the lambda for the entries. The lambda
                            // reports success by returning true, which ends the trial of further
                            // entries. The foreach body is empty because all the work happens in
                            // the lambda.
                            var mruFailoverProducer = new MRUAction<ProxyList>(fullProxyList, new ProxyObjectComparer(), mruStoreProducer);
                            foreach (var proxyItem in mruFailoverProducer.TryNextAction((proxyInfo) =>
                            {
                                // A ProxyList entry pairs a proxy method with a list of addresses.
                                // A null list is treated as empty, so such an entry simply returns
                                // false.
                                var proxyList = proxyInfo.ListOfProxy ?? new List<string>();
                                foreach (string mruItem in proxyList)
                                {
                                    // Blank addresses are skipped. Every other address gets a
                                    // plain attempt first; the user and computer auth attempts
                                    // follow only if that attempt saw a 407 and they are enabled.
                                    if (!string.IsNullOrWhiteSpace(mruItem))
                                    {
                                        bool useAuthProxy = false;
                                        LOG.Warn("Trying Without Auth Proxy...");
                                        try
                                        {
                                            usedProxy = mruItem;
                                            LOG.Info(string.Format("Cognito webProxy used : {0}", mruItem));
                                            
                                            // The using block limits the SetDefaultWebProxy object
                                            // to the GetId call inside it. The false flag is what
                                            // tells this plain attempt apart from the two auth
                                            // attempts further down.
                                            using (SetDefaultWebProxy defaultProxy = new SetDefaultWebProxy(new System.Net.WebProxy(mruItem), false))
                                            {
                                                LOG.Info(string.Format("Cognito webProxy used : {0}", defaultProxy.CurrentProxy.Address));
                                                // A fresh Cognito client is created for each attempt
                                                // while the proxy object is in scope; it shares the
                                                // instance credentials.
                                                var client = new AmazonCognitoIdentityClient(_credentials, cognitoConfig);
                                                getIDResponse = client.GetId(new GetIdRequest { IdentityPoolId = _credentials.IdentityPoolId });
                                                if (getIDResponse != null)
                                                {
                                                    // On OK, the policy records the entry's proxy
                                                    // method, the value GetCurrentValue derives from the
                                                    // list and address, success with action AwsKinesis,
                                                    // no error, and the entry's method value. The lambda
                                                    // returns true, so no further entry is tried.
                                                    if (getIDResponse.HttpStatusCode == System.Net.HttpStatusCode.OK)
                                                    {
                                                        LOG.Info("Cognito responded with Proxy " + mruItem + ", break, now upload data");
                                                        _tacDevicePolicy.Policy = proxyInfo.ProxyMethod;
                                                        _tacDevicePolicy.CurrentValue = _tacDevicePolicy.GetCurrentValue(proxyList,usedProxy);                                                        
                                                        _tacDevicePolicy.ActionStatus = Enums.DevicePolicyEnums.ActionStatusEnum.Success;
                                                        _tacDevicePolicy.Action = Enums.DevicePolicyEnums.ActionEnum.AwsKinesis;
                                                        _proxyOutputDecision.HadProxyWorked = true;
                                                        _tacDevicePolicy.PolicyErrorCode = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.None.GetHashCode();
                                                        _tacDevicePolicy.PolicyErrorMsg = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.None;
                                                        _tacDevicePolicy.Method = proxyInfo.GetDeviceProxyMethodValue();
                                                        return true;
                                                    }
                                                    else
                                                    {
                                                        // A non-OK response still leaves getIDResponse set,
                                                        // so the outer while ends after this pass even
                                                        // though no proxy was confirmed.
                                                        LOG.Info("Cognito getID response, " + getIDResponse.IdentityId);
                                                    }
                                                }
                                            }
                                        }
                                        catch (System.Net.WebException ex)
                                        {
                                            // A 407 Proxy Authentication Required from the proxy
                                            // is the only trigger for the auth attempts. The
                                            // response is cast to HttpWebResponse to read its
                                            // status.
                                            if (ex.Response != null && (((System.Net.HttpWebResponse)ex.Response).StatusCode == System.Net.HttpStatusCode.ProxyAuthenticationRequired))
                                            {
                                                useAuthProxy = true;
                                            }
                                            // Whatever the cause, the error fields become
                                            // WebException; a later success in this upload resets
                                            // them to None.
                                            _tacDevicePolicy.PolicyErrorCode = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.WebException.GetHashCode();
                                            _tacDevicePolicy.PolicyErrorMsg = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.WebException;                                            
                                            LOG.Warn("Cognito GetID web exception occured, Details: " + ex.Message);
                                        }
                                        catch (Exception ex)
                                        {
                                            _tacDevicePolicy.PolicyErrorCode = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.WebException.GetHashCode();
                                            _tacDevicePolicy.PolicyErrorMsg = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.WebException;                                            

                                            string errorMessage = "Cognito GetID exception, continue with different proxy + "
                                                                  + ex.Message;
                                            // The SDK may wrap the web failure, so the 407 is also
                                            // looked for one level down, in InnerException.
                                            if (ex.InnerException != null)
                                            {
                                                System.Net.WebException webEx = ex.InnerException as System.Net.WebException;
                                                if (webEx != null && webEx.Response != null && (((System.Net.HttpWebResponse)webEx.Response).StatusCode == System.Net.HttpStatusCode.ProxyAuthenticationRequired))
                                                {
                                                    useAuthProxy = true;
                                                }
                                                errorMessage += ", Inner Exception: " + ex.InnerException.Message;
                                            }
                                            LOG.Warn(errorMessage);
                                        }

                                        LOG.Warn(string.Format("Use Auth Proxy: {0}", useAuthProxy));
                                        // When both auth options are enabled, the user branch runs
                                        // first; a success there returns before the computer
                                        // branch starts.
                                        if (useAuthProxy)
                                        {
                                            // User branch: takes the token of the active session's
                                            // user and repeats GetId under that identity, so the
                                            // proxy sees the logged-on user instead of the process
                                            // account.
                                            if (Proxy.IsEnableUserAuthProxy())
                                            {
                                                LOG.Warn("User Auth Proxy: Enabled");

                                                // Get the currently logged in user's sid                                
                                                try
                                                {
                                                    // Filled by WTSQueryUserToken. It is wrapped in
                                                    // using, and so closed, only when the call
                                                    // succeeded.
                                                    SafeTokenHandle safeTokenHandle;

                                                    // Obtain the currently active session Id for the local system
                                                    UInt32 dwSessionId = InteractiveProcess.GetActiveSessionId();

                                                    LOG.Warn(String.Format("GetSid() dwSessionId = {0}", dwSessionId));

                                                    // Logon the user using the session id of the interactive session in the local system
                                                    bool bRes = WTSQueryUserToken(dwSessionId, out safeTokenHandle);

                                                    LOG.Warn("Logon User Token called.");

                                                    //Check if Logon user token was successful or not
                                                    if (!bRes)
                                                    {
                                                        // The error code is read straight after the
                                                        // P/Invoke, before any other call on the thread can
                                                        // replace it. The branch then ends without an
                                                        // attempt under this identity.
                                                        int error = Marshal.GetLastWin32Error();
                                                        LOG.Warn(String.Format("Logon User Token failed with error code : {0}", error));
                                                      
                                                    }
                                                    else
                                                    {
                                                        //Created a safe handle from the dangerous handle otherwise GC will collect the Handle if WindowsIdentity() goes out of context 

                                                        // Ref: (http://stackoverflow.com/questions/30687230/asp-net-c-sharp-logon-user-and-gain-network-access)

                                                        // close the handle when you have finished using, #1
                                                        using (safeTokenHandle)
                                                        {
                                                            // Post the token obtained from Logon User method to the WIndows Identity
                                                            LOG.Warn("Did LogonUser Succeed? " + (bRes ? "Yes" : "No"));
                                                            LOG.Warn(String.Format("Value of Windows NT token: {0}", safeTokenHandle));
                                                            LOG.Warn("Before impersonation: " + WindowsIdentity.GetCurrent().Name);

                                                            // Disposing the context that Impersonate returns
                                                            // reverts the thread to the process identity. GetId
                                                            // runs entirely inside that context, and its result
                                                            // is examined only after the revert.
                                                            using (WindowsIdentity newId = new WindowsIdentity(safeTokenHandle.DangerousGetHandle()))
                                                            {
                                                                using (newId.Impersonate())
                                                                {
                                                                    LOG.Warn("After impersonation: " + WindowsIdentity.GetCurrent().Name);
                                                                    try
                                                                    {
                                                                        // Same address as the plain attempt, now with the
                                                                        // true flag and under the session user's identity.
                                                                        usedProxy = mruItem;
                                                                        LOG.Info(string.Format("Cognito webProxy used : {0}", mruItem));
                                                                        using (SetDefaultWebProxy defaultProxy = new SetDefaultWebProxy(new System.Net.WebProxy(mruItem), true))
                                                                        {
                                                                            LOG.Info(string.Format("Cognito webProxy used : {0}", defaultProxy.CurrentProxy.Address));
                                                                            var client = new AmazonCognitoIdentityClient(_credentials, cognitoConfig);
                                                                            getIDResponse = client.GetId(new GetIdRequest { IdentityPoolId = _credentials.IdentityPoolId });
                                                                        }
                                                                    }
                                                                    catch (Exception ex)
                                                                    {
                                                                        // A failure under impersonation is recorded as
                                                                        // WebException and logged. The result check below
                                                                        // then sees whatever getIDResponse held before.
                                                                        _tacDevicePolicy.PolicyErrorCode = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.WebException.GetHashCode();
                                                                        _tacDevicePolicy.PolicyErrorMsg = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.WebException;                                                                       
                                                                        LOG.Warn("Cognito GetID exception, continue with different proxy + " + ex.Message);
                                                                    }
                                                                }
                                                            }

                                                            LOG.Warn("After closing the context: " + WindowsIdentity.GetCurrent().Name);
                                                            // Checked after reverting. An OK result records the
                                                            // same success fields as the plain attempt and
                                                            // returns true; a non-OK one is logged and, being
                                                            // non-null, ends phase one after this pass.
                                                            if (getIDResponse != null)
                                                            {
                                                                if (getIDResponse.HttpStatusCode == System.Net.HttpStatusCode.OK)
                                                                {
                                                                    LOG.Info("Cognito responded with Proxy " + mruItem + ", break, now upload data");
                                                                    _tacDevicePolicy.Policy = proxyInfo.ProxyMethod;
                                                                    _tacDevicePolicy.CurrentValue = _tacDevicePolicy.GetCurrentValue(proxyList,usedProxy);                                                                    
                                                                    _tacDevicePolicy.ActionStatus = Enums.DevicePolicyEnums.ActionStatusEnum.Success;
                                                                    _tacDevicePolicy.Action = Enums.DevicePolicyEnums.ActionEnum.AwsKinesis;
                                                                    _proxyOutputDecision.HadProxyWorked = true;
                                                                    _tacDevicePolicy.PolicyErrorCode = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.None.GetHashCode();
                                                                    _tacDevicePolicy.PolicyErrorMsg = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.None;
                                                                    _tacDevicePolicy.Method = proxyInfo.GetDeviceProxyMethodValue();
                                                                    return true;
                                                                }
                                                                else
                                                                {
                                                                    LOG.Info("Cognito getID response, " + getIDResponse.IdentityId);
                                                                }
                                                            }
                                                        }
                                                    }

                                                }
                                                catch (Exception ex)
                                                {
                                                    // A failure getting the session id, the token or the
                                                    // identity is logged only. The computer branch below
                                                    // still gets its turn.
                                                    LOG.Warn("General Exception when trying to impersonate user. Details: " + ex.Message);
                                                }
                                            }

                                            // Computer branch: runs under the process's own
                                            // identity with the true flag. It is reached after a
                                            // failed user branch or when only this option is
                                            // enabled.
                                            if (Proxy.IsEnableComputerAuthProxy())
                                            {
                                                LOG.Warn("Computer Auth Proxy: Enabled");
                                                try
                                                {
                                                    usedProxy = mruItem;
                                                    LOG.Info(string.Format("Cognito webProxy used : {0}", mruItem));
                                                    using (SetDefaultWebProxy defaultProxy = new SetDefaultWebProxy(new System.Net.WebProxy(mruItem), true))
                                                    {
                                                        LOG.Info(string.Format("Cognito webProxy used : {0}", defaultProxy.CurrentProxy.Address));
                                                        var client = new AmazonCognitoIdentityClient(_credentials, cognitoConfig);
                                                        getIDResponse = client.GetId(new GetIdRequest { IdentityPoolId = _credentials.IdentityPoolId });
                                                        if (getIDResponse != null)
                                                        {
                                                            if (getIDResponse.HttpStatusCode == System.Net.HttpStatusCode.OK)
                                                            {
                                                                LOG.Info("Cognito responded with Proxy " + mruItem + ", break, now upload data");
                                                                _tacDevicePolicy.Policy = proxyInfo.ProxyMethod;
                                                                _tacDevicePolicy.CurrentValue = _tacDevicePolicy.GetCurrentValue(proxyList, usedProxy);                                                               
                                                                _tacDevicePolicy.ActionStatus = Enums.DevicePolicyEnums.ActionStatusEnum.Success;
                                                                _tacDevicePolicy.Action = Enums.DevicePolicyEnums.ActionEnum.AwsKinesis;
                                                                _proxyOutputDecision.HadProxyWorked = true;
                                                                _tacDevicePolicy.PolicyErrorCode = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.None.GetHashCode();
                                                                _tacDevicePolicy.PolicyErrorMsg = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.None;
                                                                _tacDevicePolicy.Method = proxyInfo.GetDeviceProxyMethodValue();
                                                                return true;
                                                            }
                                                            else
                                                            {
                                                                LOG.Info("Cognito getID response, " + getIDResponse.IdentityId);
                                                            }
                                                        }
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    // Any exception here is logged as WebException, and
                                                    // the loop moves on to the next address of the
                                                    // entry.
                                                    _tacDevicePolicy.PolicyErrorCode = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.WebException.GetHashCode();
                                                    _tacDevicePolicy.PolicyErrorMsg = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.WebException;                                                  
                                                    LOG.Warn("Cognito GetID exception, continue with different proxy + " + ex.Message);
                                                }
                                            }
                                        }
                                    }

                                }
                                // Reached when no address of this entry produced an OK GetId;
                                // false lets MRUAction move on to its next entry.
                                return false;
                            }))
                            {
                            }
                        }
                        else
                        {
                            LOG.Info("No Proxy found for Cognito, break out from cognito loop");
                            // No proxy applies to the Cognito URL, so phase one ends at once
                            // without a direct GetId. Phase two runs regardless.
                            break;
                        }
                    }

                    //reset retries
                    retry = 0;
                    // At this point response is still null, because only phase two assigns it; the
                    // log line marks the start of that phase.
                    if (response == null)
                    {
                        LOG.Info("response is null");
                    }
                    // Phase two, the Kinesis write. It stops as soon as response is non-null, from
                    // a proxy or from the direct attempt, OK or not. Unlike phase one it does not
                    // sleep before its attempts.
                    while (response == null && ++retry <= retries)
                    {
                        LOG.Info("Retry : " + retry);
                        if (retry > 1)
                        {
                            // From the second attempt on, the Cognito identity is refreshed first;
                            // Wait blocks until the refresh completes, and a failure there reaches
                            // the outer catch.
                            _credentials.RefreshIdentityAsync().Wait();
                        }

                        // There is no ?? here. A null or empty list skips the proxy block and goes
                        // straight to the direct attempt.
                        fullProxyList = Proxy.GetAllProxyURLList(_kinesisClient.Config.DetermineServiceURL());
                        if (fullProxyList != null && fullProxyList.Count > 0)
                        {
                            _proxyOutputDecision.IsCurrentProxyPresent = true;
                            LOG.Info("kinesis url : " + _kinesisClient.Config.DetermineServiceURL());
                            // Same naming as in phase one, with a Kinesis prefix.
                            // KinesisAPIGatewayPutRecord builds the identical name, so both routes
                            // share one MRU file per caller identity.
                            string producerId = "Kinesis" + callerMRUIdentity + ".xml";
                            var mruStoreProducer = new MRUXmlFileStore<ProxyList>(Path.Combine(Commons.Properties.TouchpointAnalyticsClientConstants.MRUFolderPath, producerId));

                            var mruFailoverProducer = new MRUAction<ProxyList>(fullProxyList, new ProxyObjectComparer(), mruStoreProducer);
                            foreach (var proxyItem in mruFailoverProducer.TryNextAction((proxyInfo) =>
                            {
                                var proxyList = proxyInfo.ListOfProxy ?? new List<string>();
                                foreach (string mruItem in proxyList)
                                {
                                    if (!string.IsNullOrWhiteSpace(mruItem))
                                    {
                                        bool useAuthProxy = false;
                                        LOG.Warn("Trying Without Auth Proxy...");
                                        try
                                        {                                            
                                            LOG.Info(string.Format("Proxy used : {0}", mruItem));
                                            // Plain attempt of the write. The SDK client is shared
                                            // by all attempts, so only the proxy object and its
                                            // flag differ between them.
                                            using (SetDefaultWebProxy defaultProxy = new SetDefaultWebProxy(new System.Net.WebProxy(mruItem), false))
                                            {
                                                LOG.Info(string.Format("Proxy used : {0}", defaultProxy.CurrentProxy.Address));
                                                response = _kinesisClient.PutRecord(putRequest);
                                                // Here an OK status alone counts as success; the API
                                                // Gateway route also demands a sequence number and a
                                                // shard id.
                                                if (response != null)
                                                {
                                                    if (response.HttpStatusCode == System.Net.HttpStatusCode.OK)
                                                    {
                                                        _tacDevicePolicy.Policy = proxyInfo.ProxyMethod;
                                                        // The address passed to GetCurrentValue here is
                                                        // mruItem itself; usedProxy is only assigned in
                                                        // phase one.
                                                        _tacDevicePolicy.CurrentValue = _tacDevicePolicy.GetCurrentValue(proxyList, mruItem);                                                        
                                                        _tacDevicePolicy.ActionStatus = Enums.DevicePolicyEnums.ActionStatusEnum.Success;
                                                        _tacDevicePolicy.Action = Enums.DevicePolicyEnums.ActionEnum.AwsKinesis;
                                                        _proxyOutputDecision.HadProxyWorked = true;
                                                        _tacDevicePolicy.PolicyErrorCode = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.None.GetHashCode();
                                                        _tacDevicePolicy.PolicyErrorMsg = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.None;
                                                        _tacDevicePolicy.Method = proxyInfo.GetDeviceProxyMethodValue();
                                                        return true;
                                                    }
                                                    else
                                                    {
                                                        LOG.Info(string.Format("Kinesis Put Record httpresponse : {0}", response.HttpStatusCode));
                                                    }
                                                }
                                            }

                                        }
                                        catch (AmazonKinesisException ex)
                                        {
                                            // The SDK reports a proxy's 407 as an
                                            // AmazonKinesisException that carries the status code.
                                            // This handler and the WebException handler below can
                                            // both enable the auth attempts.
                                            if (ex.StatusCode == System.Net.HttpStatusCode.ProxyAuthenticationRequired)
                                            {
                                                useAuthProxy = true;
                                            }
                                            _tacDevicePolicy.PolicyErrorCode = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.KinesisException.GetHashCode();
                                            _tacDevicePolicy.PolicyErrorMsg = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.KinesisException;
                                            LOG.Warn("Amazon Kinesis Exception Without Auth Proxy when trying to retrieve remote content. Details: " + ex.Message + " ." );
                                        }
                                        catch (System.Net.WebException ex)
                                        {
                                            if (ex.Response != null && (((System.Net.HttpWebResponse)ex.Response).StatusCode == System.Net.HttpStatusCode.ProxyAuthenticationRequired))
                                            {
                                                useAuthProxy = true;
                                            }
                                            // A WebException during the write is recorded under
                                            // the KinesisException category, not WebException.
                                            _tacDevicePolicy.PolicyErrorCode = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.KinesisException.GetHashCode();
                                            _tacDevicePolicy.PolicyErrorMsg = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.KinesisException;
                                            LOG.Warn("Web Exception Without Auth Proxy when trying to retrieve remote content. Details: " + ex.Message + " .");
                                        }
                                        catch (Exception ex)
                                        {
                                            _tacDevicePolicy.PolicyErrorCode = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.WebException.GetHashCode();
                                            _tacDevicePolicy.PolicyErrorMsg = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.WebException;

                                            string errorMessage = "General Exception Without Auth Proxy when trying to retrieve remote content. Details: " + ex.Message;
                                            // As in phase one, a 407 wrapped in another exception
                                            // is found one level down and also enables the auth
                                            // attempts.
                                            if (ex.InnerException != null)
                                            {
                                                System.Net.WebException webEx = ex.InnerException as System.Net.WebException;
                                                if (webEx != null && webEx.Response != null && (((System.Net.HttpWebResponse)webEx.Response).StatusCode == System.Net.HttpStatusCode.ProxyAuthenticationRequired))
                                                {
                                                    useAuthProxy = true;
                                                }
                                                errorMessage += ", Inner Exception: " + ex.InnerException.Message;
                                            }
                                            LOG.Warn(errorMessage);
                                        }

                                        LOG.Warn(string.Format("Use Auth Proxy: {0}", useAuthProxy));
                                        if (useAuthProxy)
                                        {

                                            // Same token and impersonation sequence as in phase
                                            // one, with PutRecord in place of GetId.
                                            if (Proxy.IsEnableUserAuthProxy())
                                            {
                                                LOG.Warn("User Auth Proxy: Enabled");

                                                // Get the currently logged in user's sid                                
                                                try
                                                {
                                                    SafeTokenHandle safeTokenHandle;

                                                    // Obtain the currently active session Id for the local system
                                                    UInt32 dwSessionId = InteractiveProcess.GetActiveSessionId();

                                                    LOG.Warn(String.Format("GetSid() dwSessionId = {0}", dwSessionId));

                                                    // Logon the user using the session id of the interactive session in the local system
                                                    bool bRes = WTSQueryUserToken(dwSessionId, out safeTokenHandle);

                                                    LOG.Warn("Logon User Token called.");

                                                    //Check if Logon user token was successful or not
                                                    if (!bRes)
                                                    {
                                                        // Without a token this branch makes no attempt; the
                                                        // error is logged and the computer branch can still
                                                        // run.
                                                        int error = Marshal.GetLastWin32Error();
                                                        LOG.Warn(String.Format("Logon User Token failed with error code : {0}", error));
                                                    }
                                                    else
                                                    {
                                                        //Created a safe handle from the dangerous handle otherwise GC will collect the Handle if WindowsIdentity() goes out of context 

                                                        // Ref: (http://stackoverflow.com/questions/30687230/asp-net-c-sharp-logon-user-and-gain-network-access)

                                                        // close the handle when you have finished using, #1
                                                        using (safeTokenHandle)
                                                        {
                                                            // Post the token obtained from Logon User method to the WIndows Identity
                                                            LOG.Warn("Did LogonUser Succeed? " + (bRes ? "Yes" : "No"));
                                                            LOG.Warn(String.Format("Value of Windows NT token: {0}", safeTokenHandle));
                                                            LOG.Warn("Before impersonation: " + WindowsIdentity.GetCurrent().Name);

                                                            // Everything inside runs as the session user. The
                                                            // three handlers only record the error category and
                                                            // log, leaving response as it was.
                                                            using (WindowsIdentity newId = new WindowsIdentity(safeTokenHandle.DangerousGetHandle()))
                                                            {
                                                                using (newId.Impersonate())
                                                                {
                                                                    LOG.Warn("After impersonation: " + WindowsIdentity.GetCurrent().Name);
                                                                    try
                                                                    {
                                                                        LOG.Info(string.Format("Proxy used : {0}", mruItem));
                                                                        using (SetDefaultWebProxy defaultProxy = new SetDefaultWebProxy(new System.Net.WebProxy(mruItem), true))
                                                                        {
                                                                            LOG.Info(string.Format("Proxy used : {0}", defaultProxy.CurrentProxy.Address));
                                                                            response = _kinesisClient.PutRecord(putRequest);
                                                                        }
                                                                    }
                                                                    catch (AmazonKinesisException ex)
                                                                    {
                                                                        _tacDevicePolicy.PolicyErrorCode = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.KinesisException.GetHashCode();
                                                                        _tacDevicePolicy.PolicyErrorMsg = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.KinesisException;
                                                                        LOG.Warn("Amazon Kinesis Exception User Auth Proxy when trying to retrieve remote content. Details: " + ex.Message + " .");
                                                                    }
                                                                    catch (System.Net.WebException ex)
                                                                    {
                                                                        _tacDevicePolicy.PolicyErrorCode = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.KinesisException.GetHashCode();
                                                                        _tacDevicePolicy.PolicyErrorMsg = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.KinesisException;
                                                                        LOG.Warn("Web Exception User Auth Proxy when trying to retrieve remote content. Details: " + ex.Message + " .");
                                                                    }
                                                                    catch (Exception ex)
                                                                    {
                                                                        _tacDevicePolicy.PolicyErrorCode = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.WebException.GetHashCode();
                                                                        _tacDevicePolicy.PolicyErrorMsg = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.WebException;
                                                                        LOG.Warn("General Exception User Auth Proxy when trying to retrieve remote content. Details: " + ex.Message + ".");
                                                                    }
                                                                }
                                                            }

                                                            LOG.Warn("After closing the context: " + WindowsIdentity.GetCurrent().Name);
                                                            // An OK response after reverting records success and
                                                            // returns true. A non-OK one is logged and, being
                                                            // non-null, still ends the phase-two loop after this
                                                            // pass.
                                                            if (response != null)
                                                            {
                                                                if (response.HttpStatusCode == System.Net.HttpStatusCode.OK)
                                                                {
                                                                    _tacDevicePolicy.Policy = proxyInfo.ProxyMethod;
                                                                    _tacDevicePolicy.CurrentValue = _tacDevicePolicy.GetCurrentValue(proxyList, mruItem);                                                                    
                                                                    _tacDevicePolicy.ActionStatus = Enums.DevicePolicyEnums.ActionStatusEnum.Success;
                                                                    _tacDevicePolicy.Action = Enums.DevicePolicyEnums.ActionEnum.AwsKinesis;
                                                                    _proxyOutputDecision.HadProxyWorked = true;
                                                                    _tacDevicePolicy.PolicyErrorCode = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.None.GetHashCode();
                                                                    _tacDevicePolicy.PolicyErrorMsg = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.None;
                                                                    _tacDevicePolicy.Method = proxyInfo.GetDeviceProxyMethodValue();
                                                                    return true;
                                                                }
                                                                else
                                                                {
                                                                    LOG.Info(string.Format("Kinesis Put Record httpresponse : {0}", response.HttpStatusCode));
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    LOG.Warn("General Exception when trying to impersonate user. Details: " + ex.Message);
                                                }                                              
                                            }

                                            // Computer-auth write under the process identity with
                                            // the true flag; its three handlers record the same
                                            // categories as the user branch.
                                            if (Proxy.IsEnableComputerAuthProxy())
                                            {
                                                LOG.Warn("Computer Auth Proxy: Enabled");
                                                try
                                                {
                                                    LOG.Info(string.Format("Proxy used : {0}", mruItem));
                                                    using (SetDefaultWebProxy defaultProxy = new SetDefaultWebProxy(new System.Net.WebProxy(mruItem), true))
                                                    {
                                                        LOG.Info(string.Format("Proxy used : {0}", defaultProxy.CurrentProxy.Address));
                                                        response = _kinesisClient.PutRecord(putRequest);
                                                        if (response != null)
                                                        {
                                                            if (response.HttpStatusCode == System.Net.HttpStatusCode.OK)
                                                            {
                                                                _tacDevicePolicy.Policy = proxyInfo.ProxyMethod;
                                                                _tacDevicePolicy.CurrentValue = _tacDevicePolicy.GetCurrentValue(proxyList, mruItem);                                                         
                                                                _tacDevicePolicy.ActionStatus = Enums.DevicePolicyEnums.ActionStatusEnum.Success;
                                                                _tacDevicePolicy.Action = Enums.DevicePolicyEnums.ActionEnum.AwsKinesis;
                                                                _proxyOutputDecision.HadProxyWorked = true;
                                                                _tacDevicePolicy.PolicyErrorCode = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.None.GetHashCode();
                                                                _tacDevicePolicy.PolicyErrorMsg = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.None;
                                                                _tacDevicePolicy.Method = proxyInfo.GetDeviceProxyMethodValue();
                                                                return true;
                                                            }
                                                            else
                                                            {
                                                                LOG.Info(string.Format("Kinesis Put Record httpresponse : {0}", response.HttpStatusCode));
                                                            }
                                                        }
                                                    }
                                                }
                                                catch (AmazonKinesisException ex)
                                                {
                                                    _tacDevicePolicy.PolicyErrorCode = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.KinesisException.GetHashCode();
                                                    _tacDevicePolicy.PolicyErrorMsg = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.KinesisException;
                                                    LOG.Warn("Amazon Kinesis Exception Computer Auth Proxy when trying to retrieve remote content. Details: " + ex.Message + " .");
                                                }
                                                catch (System.Net.WebException ex)
                                                {
                                                    _tacDevicePolicy.PolicyErrorCode = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.KinesisException.GetHashCode();
                                                    _tacDevicePolicy.PolicyErrorMsg = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.KinesisException;
                                                    LOG.Warn("Web Exception Computer Auth Proxy when trying to retrieve remote content. Details: " + ex.Message + " .");
                                                }
                                                catch (Exception ex)
                                                {
                                                    _tacDevicePolicy.PolicyErrorCode = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.WebException.GetHashCode();
                                                    _tacDevicePolicy.PolicyErrorMsg = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.WebException;
                                                    LOG.Warn("General Exception Computer Auth Proxy when trying to retrieve remote content. Details: " + ex.Message + ".");
                                                }
                                            }
                                        }
                                    }
                                }

                                // Reached when no address of this entry wrote the record.
                                return false;
                            }))
                            {
                            }

                            // An OK response returns at once and skips the direct attempt; a null
                            // or non-OK one falls through to it.
                            if (response != null && response.HttpStatusCode == System.Net.HttpStatusCode.OK)
                            {
                                return response;
                            }
                        }
                        // The direct attempt runs in every pass that did not return above, whether
                        // proxies were tried or none applied, and it overwrites response.
                        try
                        {
                            LOG.Info("Trying default using cognito-poolId");
                            // No SetDefaultWebProxy object is created for this call, and it runs
                            // under the process identity.
                            response = _kinesisClient.PutRecord(putRequest);
                            if (response != null && response.HttpStatusCode == System.Net.HttpStatusCode.OK)
                            {                              
                                // A direct success records its status and clears an error left by
                                // a failed proxy attempt. The caller sets Action after checking
                                // the response.
                                _tacDevicePolicy.Policy = Enums.DevicePolicyEnums.PolicyEnum.Direct;
                                _tacDevicePolicy.CurrentValue = "Direct";
                                _tacDevicePolicy.ActionStatus = Enums.DevicePolicyEnums.ActionStatusEnum.Success;
                                _tacDevicePolicy.PolicyErrorCode = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.None.GetHashCode();
                                _tacDevicePolicy.PolicyErrorMsg = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.None;
                                _proxyOutputDecision.HadDirectWorked = true;
                            }
                        }
                        catch(Exception ex)
                        {
                            // A failed direct write is recorded as MicroserviceNoProxy, replacing
                            // any error a proxy attempt of the same pass left behind.
                            _tacDevicePolicy.PolicyErrorCode = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.MicroserviceNoProxy.GetHashCode();
                            _tacDevicePolicy.PolicyErrorMsg = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.MicroserviceNoProxy;
                            LOG.Warn(string.Format("Kinesis Put Record Failure {0}", ex));
                        }
                    }
                }
                else
                {
                    // Offline: neither phase runs and response stays null.
                    _tacDevicePolicy.PolicyErrorCode = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.DeviceOffline.GetHashCode();
                    _tacDevicePolicy.PolicyErrorMsg = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.DeviceOffline;
                    LOG.Warn("No Internet Available");
                }

            }
            catch (Exception e)
            {
                // Catches whatever the inner handlers let through, such as a failed refresh or
                // proxy lookup, and returns the response as it stood.
                LOG.Warn("Exception while Put-Record-Request.\n" + e);
            }
            finally
            {                
                // Runs on every exit, the early returns included. fullProxyList is the list
                // fetched last, or null, and the other arguments are passed as given.
                _tacDevicePolicy.PolicyValue = _tacDevicePolicy.GetPolicyValue(fullProxyList, "|", "NA", new string[] { "GPO" });
            }

            return response;
        }

        /// <summary>
        /// API Gateway route. It writes the record over HTTP, to the secured URL with an auth token
        /// or to the open URL without one. There is only one phase, and its loop ends either by
        /// returning a confirmed write or by using up retries. A failing run returns the last
        /// response, possibly null or non-OK, and then writes the last proxy error and the last
        /// direct error to the event log.
        /// </summary>
        private KinesisPutRecordResponse KinesisAPIGatewayPutRecord(string callerMRUIdentity ,MemoryStream data, int retries)
        {
            List<ProxyList> fullProxyList = null;
            KinesisPutRecordResponse response = null;

            // The token is fetched once here; an empty result selects the open URL for the whole
            // call.
            var authToken = TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Helper.IDMTokenHelper.Get.GetAuthToken();
            if (string.IsNullOrEmpty(authToken))
            {
                // Enrollment only changes which event is logged; enrolled or not, a missing token
                // means uploading to the open URL.
                if (DaasHelper.DeviceIsEnrolled)
                {
                    EventLogUtils.WriteEntryInEvents("Device is enrolled to Daas but auth token not received. Uploading using open API gateway url",
                                     EventLogEntryType.Information,
                                     WindowsEventCodes.TransferFailedToGetAuthTokenForEnrolledDevice,
                                     ProviderName,
                                     EventLogEntryType.Error);
                }
                else
                {
                    EventLogUtils.WriteEntryInEvents("Uploading using open API gateway url.",
                        EventLogEntryType.Information,
                        WindowsEventCodes.UploadingToTheOpenKinesisURL,
                        ProviderName,
                        EventLogEntryType.Error);
                }

                LOG.Info("Uploading to kinesis without auth token");
                // The URL is read from configuration on each call. APIGatewayPut returns before
                // this method is called when either key is missing.
                _kinesisHttpClient.ServiceURL = TaConfigurationFile.Instance.ReadString("transfer.kinesisOpenURL");
            }
            else
            {
                EventLogUtils.WriteEntryInEvents("Received auth token. Uploading using secured url",
                    EventLogEntryType.Information,
                    WindowsEventCodes.UploadingToTheSecuredKinesisURL,
                    ProviderName,
                    EventLogEntryType.Error);

                LOG.Info("Uploading to kinesis using auth token");
                _kinesisHttpClient.ServiceURL = TaConfigurationFile.Instance.ReadString("transfer.kinesisSecuredURL");
            }

            try
            {
                int retry = 0;

                // The payload travels base64-encoded. MemoryStream.ToArray copies the whole buffer
                // whatever the current Position, so the compressed stream does not need rewinding
                // first.
                var putRequest = new KinesisPutRecordRequest
                {
                    Data = Convert.ToBase64String(data.ToArray()),
                    PartitionKey = Guid.NewGuid().ToString()
                };

                
                if (NetworkUtils.InternetConnectionAvailable)
                {
                    // proxyError holds the last proxy-attempt error and error the last
                    // direct-attempt error. Each new failure replaces the message, and both are
                    // written out only after the loop has run out.
                    var proxyError = string.Empty;
                    var error = string.Empty;

                    // Unlike the SDK route, the condition ignores response, so the loop leaves
                    // early only through its return statements. With retries = 2, up to two full
                    // rounds of proxies plus a direct attempt run, each after a backoff sleep.
                    while (++retry <= retries)
                    {
                        LOG.Info("Retry : " + retry);
                        Thread.Sleep(HttpHandler.GetExponentialDuration(retry, HttpHandler.MinExponentialDelayMS, HttpHandler.MaxExponentialDelayMS));
                        
                        // The token is fetched again on every pass, but only when one was obtained
                        // at the start. An upload that began on the open URL keeps an empty token.
                        if (!string.IsNullOrEmpty(authToken))
                        {
                            authToken = TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Helper.IDMTokenHelper.Get.GetAuthToken();
                        }

                        // The proxy lookup uses whichever service URL was chosen above, open or
                        // secured.
                        fullProxyList = Proxy.GetAllProxyURLList(_kinesisHttpClient.ServiceURL);                        

                        if (fullProxyList != null && fullProxyList.Count > 0)
                        {
                            _proxyOutputDecision.IsCurrentProxyPresent = true;
                            LOG.Info("kinesis url : " + _kinesisHttpClient.ServiceURL);

                            // Same file as phase two of KinesisPutRecordRequest for the same
                            // caller identity, so the two routes share one proxy order.
                            var mruStoreProducer = new MRUXmlFileStore<ProxyList>(Path.Combine(Commons.Properties.TouchpointAnalyticsClientConstants.MRUFolderPath,
                                "Kinesis"+callerMRUIdentity+".xml"));

                            var mruFailoverProducer = new MRUAction<ProxyList>(fullProxyList, new ProxyObjectComparer(), mruStoreProducer);
                            foreach (var proxyItem in mruFailoverProducer.TryNextAction((proxyInfo) =>
                            {
                                var proxyList = proxyInfo.ListOfProxy ?? new List<string>();
                                foreach (string mruItem in proxyList)
                                {
                                    if (!string.IsNullOrWhiteSpace(mruItem))
                                    {
                                        bool useAuthProxy = false;
                                        LOG.Warn("Trying Without Auth Proxy...");
                                        try
                                        {
                                            LOG.Info(string.Format("Proxy used : {0}", mruItem));
                                            using (SetDefaultWebProxy defaultProxy = new SetDefaultWebProxy(new System.Net.WebProxy(mruItem), false))
                                            {
                                                LOG.Info(string.Format("Proxy used : {0}", defaultProxy.CurrentProxy.Address));
                                                // PutRecord gets the token, the proxy address and a
                                                // flag equal to the SetDefaultWebProxy flag, false
                                                // for this plain attempt.
                                                response = _kinesisHttpClient.PutRecord(putRequest, authToken, mruItem, false);    
                                                if (response != null)
                                                {
                                                    // Success needs OK plus a non-null sequence number
                                                    // and shard id. An OK response lacking either goes
                                                    // to the else branch and counts as a failure.
                                                    if (response.HttpStatusCode == System.Net.HttpStatusCode.OK &&
                                                        response.SequenceNumber != null && response.ShardId != null)
                                                    {
                                                        _tacDevicePolicy.Policy = proxyInfo.ProxyMethod;
                                                        _tacDevicePolicy.CurrentValue = _tacDevicePolicy.GetCurrentValue(proxyList, mruItem);                                                        
                                                        _tacDevicePolicy.ActionStatus = Enums.DevicePolicyEnums.ActionStatusEnum.Success;
                                                        _tacDevicePolicy.Action = Enums.DevicePolicyEnums.ActionEnum.AwsKinesis;
                                                        _proxyOutputDecision.HadProxyWorked = true;
                                                        _tacDevicePolicy.PolicyErrorCode = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.None.GetHashCode();
                                                        _tacDevicePolicy.PolicyErrorMsg = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.None;
                                                        _tacDevicePolicy.Method = proxyInfo.GetDeviceProxyMethodValue();

                                                        string message = String.Format("Kinesis Put Record successful without using Auth Proxy, HttpResponse : {0}", response.HttpStatusCode);
                                                        LOG.Warn(message);
                                                        // Diagnostics reach the event log only on the first
                                                        // pass, so later passes do not repeat them; those
                                                        // later outcomes go to LOG alone.
                                                        if (retry == 1)
                                                        {
                                                            EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Information, WindowsEventCodes.TransferUploadProxyDiagnostics,ProviderName, EventLogEntryType.Information,"HPTADiag","IXVEVO Analytics");
                                                        }

                                                        return true;
                                                    }
                                                    else
                                                    {
                                                        string message = String.Format("Kinesis Put Record without using Auth Proxy, HttpResponse : {0}", response.HttpStatusCode);
                                                        LOG.Warn(message);
                                                        if (retry == 1)
                                                        {
                                                            EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Information, WindowsEventCodes.TransferUploadProxyDiagnostics, ProviderName, EventLogEntryType.Information, "HPTADiag", "IXVEVO Analytics");
                                                        }
                                                    }
                                                }
                                            }

                                        }
                                        catch (System.Net.WebException ex)
                                        {
                                            // A 407 from the proxy enables the auth attempts for
                                            // this address.
                                            if (ex.Response != null && (((System.Net.HttpWebResponse)ex.Response).StatusCode == System.Net.HttpStatusCode.ProxyAuthenticationRequired))
                                            {
                                                useAuthProxy = true;
                                            }
                                            _tacDevicePolicy.PolicyErrorCode = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.WebException.GetHashCode();
                                            _tacDevicePolicy.PolicyErrorMsg = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.WebException;
                                            proxyError = "Kinesis Put Record Failure without using Auth Proxy, WebException: " + ex.Message;
                                            if (ex.InnerException != null)
                                            {
                                                // Certificate validity is judged against the device
                                                // clock, so a TLS trust failure gets the current UTC
                                                // time appended to the message.
                                                if (ex.InnerException.Message.Contains("Could not establish trust relationship for the SSL/TLS secure channel"))
                                                {
                                                    proxyError += string.Format(", Device Current DateTime: {0}", DateTime.UtcNow);
                                                }
                                                proxyError += ", Inner Exception: " + ex.InnerException.Message;
                                            }

                                            LOG.Warn(proxyError);
                                        }
                                        catch (Exception ex)
                                        {
                                            _tacDevicePolicy.PolicyErrorCode = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.WebException.GetHashCode();
                                            _tacDevicePolicy.PolicyErrorMsg = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.WebException;

                                            // The generic handler also looks one level down for a
                                            // 407 wrapped in another exception.
                                            proxyError = "Kinesis Put Record Failure without using Auth Proxy, Exception: " + ex.Message;
                                            if (ex.InnerException != null)
                                            {
                                                System.Net.WebException webEx = ex.InnerException as System.Net.WebException;
                                                if (webEx != null && webEx.Response != null && (((System.Net.HttpWebResponse)webEx.Response).StatusCode == System.Net.HttpStatusCode.ProxyAuthenticationRequired))
                                                {
                                                    useAuthProxy = true;
                                                }
                                                proxyError += ", Inner Exception: " + ex.InnerException.Message;
                                            }

                                            LOG.Warn(proxyError);
                                        }

                                        LOG.Warn(string.Format("Use Auth Proxy: {0}", useAuthProxy));
                                        if (useAuthProxy)
                                        {
                                            // User branch: the same token and impersonation steps
                                            // as in the SDK route, with true passed to both
                                            // SetDefaultWebProxy and PutRecord.
                                            if (Proxy.IsEnableUserAuthProxy())
                                            {
                                                LOG.Warn("User Auth Proxy: Enabled");

                                                // Get the currently logged in user's sid                                
                                                try
                                                {
                                                    SafeTokenHandle safeTokenHandle;

                                                    // Obtain the currently active session Id for the local system
                                                    UInt32 dwSessionId = InteractiveProcess.GetActiveSessionId();

                                                    LOG.Warn(String.Format("GetSid() dwSessionId = {0}", dwSessionId));

                                                    // Logon the user using the session id of the interactive session in the local system
                                                    bool bRes = WTSQueryUserToken(dwSessionId, out safeTokenHandle);

                                                    LOG.Warn("Logon User Token called.");

                                                    //Check if Logon user token was successful or not
                                                    if (!bRes)
                                                    {
                                                        // The code is read at once, before another call can
                                                        // replace it. On the first pass the failure also
                                                        // goes to the event log, as an error entry.
                                                        int errorCode = Marshal.GetLastWin32Error();
                                                        string message = String.Format("User Auth Proxy: Unable to impersonation user, Logon User Token failed with error code : {0}", errorCode);
                                                        
                                                        LOG.Warn(message);
                                                        if (retry == 1)
                                                        {
                                                            EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Information, WindowsEventCodes.TransferUploadProxyDiagnostics, ProviderName, EventLogEntryType.Error, "HPTADiag", "IXVEVO Analytics");
                                                        }
                                                    }
                                                    else
                                                    {
                                                        //Created a safe handle from the dangerous handle otherwise GC will collect the Handle if WindowsIdentity() goes out of context 

                                                        // Ref: (http://stackoverflow.com/questions/30687230/asp-net-c-sharp-logon-user-and-gain-network-access)

                                                        // close the handle when you have finished using, #1
                                                        using (safeTokenHandle)
                                                        {
                                                            // Post the token obtained from Logon User method to the WIndows Identity
                                                            LOG.Warn("Did LogonUser Succeed? " + (bRes ? "Yes" : "No"));
                                                            LOG.Warn(String.Format("Value of Windows NT token: {0}", safeTokenHandle));
                                                            LOG.Warn("Before impersonation: " + WindowsIdentity.GetCurrent().Name);

                                                            // The identity is built from the raw handle while
                                                            // the token object is still open; the response is
                                                            // examined only after the impersonation context has
                                                            // been disposed.
                                                            using (WindowsIdentity newId = new WindowsIdentity(safeTokenHandle.DangerousGetHandle()))
                                                            {
                                                                using (newId.Impersonate())
                                                                {
                                                                    LOG.Warn("After impersonation: " + WindowsIdentity.GetCurrent().Name);
                                                                    try
                                                                    {
                                                                        LOG.Info(string.Format("Proxy used : {0}", mruItem));
                                                                        using (SetDefaultWebProxy defaultProxy = new SetDefaultWebProxy(new System.Net.WebProxy(mruItem), true))
                                                                        {
                                                                            LOG.Info(string.Format("Proxy used : {0}", defaultProxy.CurrentProxy.Address));
                                                                            response = _kinesisHttpClient.PutRecord(putRequest, authToken, mruItem, true);
                                                                        }
                                                                    }                                                                  
                                                                    catch (System.Net.WebException ex)
                                                                    {
                                                                        _tacDevicePolicy.PolicyErrorCode = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.WebException.GetHashCode();
                                                                        _tacDevicePolicy.PolicyErrorMsg = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.WebException;

                                                                        // proxyError now describes the user-auth failure,
                                                                        // replacing the plain attempt's message; a TLS trust
                                                                        // failure again gets the UTC time appended.
                                                                        proxyError = "Kinesis Put Record Failure using User Auth Proxy, WebException: " + ex.Message;
                                                                        if (ex.InnerException != null)
                                                                        {
                                                                            if (ex.InnerException.Message.Contains("Could not establish trust relationship for the SSL/TLS secure channel"))
                                                                            {
                                                                                proxyError += string.Format(", Device Current DateTime: {0}", DateTime.UtcNow);
                                                                            }
                                                                            proxyError += ", Inner Exception: " + ex.InnerException.Message;
                                                                        }

                                                                        LOG.Warn(proxyError);
                                                                    }
                                                                    catch (Exception ex)
                                                                    {
                                                                        _tacDevicePolicy.PolicyErrorCode = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.WebException.GetHashCode();
                                                                        _tacDevicePolicy.PolicyErrorMsg = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.WebException;

                                                                        proxyError = "Kinesis Put Record Failure using User Auth Proxy, Exception: " + ex.Message;
                                                                        if (ex.InnerException != null)
                                                                        {
                                                                            proxyError += ", Inner Exception: " + ex.InnerException.Message;
                                                                        }
                                                                        LOG.Warn(proxyError);
                                                                    }
                                                                }
                                                            }

                                                            LOG.Warn("After closing the context: " + WindowsIdentity.GetCurrent().Name);
                                                            // An OK response with a sequence number and shard id
                                                            // records success and returns true; any other
                                                            // response is logged, on the first pass to the event
                                                            // log as well.
                                                            if (response != null)
                                                            {
                                                                if (response.HttpStatusCode == System.Net.HttpStatusCode.OK &&
                                                                    response.SequenceNumber != null && response.ShardId != null)
                                                                {
                                                                    _tacDevicePolicy.Policy = proxyInfo.ProxyMethod;
                                                                    _tacDevicePolicy.CurrentValue = _tacDevicePolicy.GetCurrentValue(proxyList, mruItem);                                                                   
                                                                    _tacDevicePolicy.ActionStatus = Enums.DevicePolicyEnums.ActionStatusEnum.Success;
                                                                    _tacDevicePolicy.Action = Enums.DevicePolicyEnums.ActionEnum.AwsKinesis;
                                                                    _proxyOutputDecision.HadProxyWorked = true;
                                                                    _tacDevicePolicy.PolicyErrorCode = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.None.GetHashCode();
                                                                    _tacDevicePolicy.PolicyErrorMsg = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.None;
                                                                    _tacDevicePolicy.Method = proxyInfo.GetDeviceProxyMethodValue();


                                                                    string message = String.Format("Kinesis Put Record successful using User Auth Proxy, HttpResponse : {0}", response.HttpStatusCode);
                                                                    LOG.Warn(message);
                                                                    if (retry == 1)
                                                                    {
                                                                        EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Information, WindowsEventCodes.TransferUploadProxyDiagnostics,
                                                                            ProviderName, EventLogEntryType.Information, "HPTADiag", "IXVEVO Analytics");
                                                                    }

                                                                    return true;
                                                                }
                                                                else
                                                                {
                                                                    string message = String.Format("Kinesis Put Record using User Auth Proxy, HttpResponse : {0}", response.HttpStatusCode);
                                                                    LOG.Warn(message);
                                                                    if (retry == 1)
                                                                    {
                                                                        EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Information, WindowsEventCodes.TransferUploadProxyDiagnostics, ProviderName, EventLogEntryType.Information, "HPTADiag", "IXVEVO Analytics");
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    LOG.Warn("General Exception when trying to impersonate user. Details: " + ex.Message);
                                                }  
                                            }

                                            // Computer branch under the process identity, tried
                                            // even after a failed user branch when it is enabled.
                                            if (Proxy.IsEnableComputerAuthProxy())
                                            {
                                                LOG.Warn("Computer Auth Proxy: Enabled");
                                                try
                                                {
                                                    LOG.Info(string.Format("Proxy used : {0}", mruItem));
                                                    using (SetDefaultWebProxy defaultProxy = new SetDefaultWebProxy(new System.Net.WebProxy(mruItem), true))
                                                    {
                                                        LOG.Info(string.Format("Proxy used : {0}", defaultProxy.CurrentProxy.Address));
                                                        response = _kinesisHttpClient.PutRecord(putRequest, authToken, mruItem, true);
                                                        if (response != null)
                                                        {
                                                            if (response.HttpStatusCode == System.Net.HttpStatusCode.OK &&
                                                                response.SequenceNumber != null &&
                                                                response.ShardId != null)
                                                            {
                                                                _tacDevicePolicy.Policy = proxyInfo.ProxyMethod;
                                                                _tacDevicePolicy.CurrentValue = _tacDevicePolicy.GetCurrentValue(proxyList, mruItem);                                                               
                                                                _tacDevicePolicy.ActionStatus = Enums.DevicePolicyEnums.ActionStatusEnum.Success;
                                                                _tacDevicePolicy.Action = Enums.DevicePolicyEnums.ActionEnum.AwsKinesis;
                                                                _proxyOutputDecision.HadProxyWorked = true;
                                                                _tacDevicePolicy.PolicyErrorCode = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.None.GetHashCode();
                                                                _tacDevicePolicy.PolicyErrorMsg = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.None;
                                                                _tacDevicePolicy.Method = proxyInfo.GetDeviceProxyMethodValue();

                                                                string message = String.Format("Kinesis Put Record successful using Computer Auth Proxy, HttpResponse : {0}", response.HttpStatusCode);
                                                                LOG.Warn(message);
                                                                if (retry == 1)
                                                                {
                                                                    EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Information, WindowsEventCodes.TransferUploadProxyDiagnostics, ProviderName, EventLogEntryType.Information, "HPTADiag", "IXVEVO Analytics");
                                                                }

                                                                return true;
                                                            }
                                                            else
                                                            {
                                                                string message = String.Format("Kinesis Put Record using Computer Auth Proxy, HttpResponse : {0}", response.HttpStatusCode);
                                                                LOG.Warn(message);
                                                                if (retry == 1)
                                                                {
                                                                    EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Information, WindowsEventCodes.TransferUploadProxyDiagnostics, ProviderName, EventLogEntryType.Information, "HPTADiag", "IXVEVO Analytics");
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                catch (System.Net.WebException ex)
                                                {
                                                    _tacDevicePolicy.PolicyErrorCode = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.WebException.GetHashCode();
                                                    _tacDevicePolicy.PolicyErrorMsg = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.WebException;

                                                    // Its message replaces any earlier proxy error of
                                                    // this address, so the event log later shows the
                                                    // computer-auth failure.
                                                    proxyError = "Kinesis Put Record Failure using Computer Auth Proxy, WebException: " + ex.Message;
                                                    if (ex.InnerException != null)
                                                    {
                                                        if (ex.InnerException.Message.Contains("Could not establish trust relationship for the SSL/TLS secure channel"))
                                                        {
                                                            proxyError += string.Format(", Device Current DateTime: {0}", DateTime.UtcNow);
                                                        }
                                                        proxyError += ", Inner Exception: " + ex.InnerException.Message;
                                                    }

                                                    LOG.Warn(proxyError);
                                                }
                                                catch (Exception ex)
                                                {
                                                    _tacDevicePolicy.PolicyErrorCode = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.WebException.GetHashCode();
                                                    _tacDevicePolicy.PolicyErrorMsg = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.WebException;

                                                    proxyError = "Kinesis Put Record Failure using Computer Auth Proxy, Exception: " + ex.Message;
                                                    if (ex.InnerException != null)
                                                    {
                                                        proxyError += ", Inner Exception: " + ex.InnerException.Message;
                                                    }
                                                    LOG.Warn(proxyError);
                                                }
                                            }
                                        }
                                    }
                                }

                                // Reached when no address of this entry succeeded; MRUAction then
                                // moves on to its next entry.
                                return false;
                            }))
                            {
                            }

                            // A proxy success returns the response at once; otherwise the direct
                            // attempt follows in the same pass.
                            if (response != null &&
                                response.HttpStatusCode == System.Net.HttpStatusCode.OK &&
                                response.SequenceNumber != null &&
                                response.ShardId != null)
                            {
                                return response;
                            }
                        }

                        try
                        {
                            LOG.Info("Trying default");
                            // Direct attempt: an empty proxy address and the false flag, with the
                            // token if one exists.
                            response = _kinesisHttpClient.PutRecord(putRequest, authToken, "", false);

                            if (response != null &&                               
                               response.HttpStatusCode == System.Net.HttpStatusCode.OK &&
                               response.SequenceNumber != null &&
                               response.ShardId != null)
                            {                                
                                // A direct success records policy Direct with value Direct,
                                // success and no error, then returns. Action stays NotSet here
                                // until APIGatewayPut sets it after checking the response.
                                _tacDevicePolicy.Policy = Enums.DevicePolicyEnums.PolicyEnum.Direct;
                                _tacDevicePolicy.CurrentValue = "Direct";
                                _tacDevicePolicy.ActionStatus = Enums.DevicePolicyEnums.ActionStatusEnum.Success;
                                _tacDevicePolicy.PolicyErrorCode = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.None.GetHashCode();
                                _tacDevicePolicy.PolicyErrorMsg = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.None;
                                _proxyOutputDecision.HadDirectWorked = true;
                                return response;
                            }
                        }                       
                        catch (System.Net.WebException ex)
                        {
                            // The direct failure is recorded as MicroserviceNoProxy. error keeps
                            // the message, with the UTC time appended on a TLS trust failure as
                            // for the proxies.
                            _tacDevicePolicy.PolicyErrorCode = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.MicroserviceNoProxy.GetHashCode();
                            _tacDevicePolicy.PolicyErrorMsg = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.MicroserviceNoProxy;
                           

                            error = "Kinesis Put Record Failure No Proxy, Exception: " + ex.Message;
                            if (ex.InnerException != null)
                            {
                                if (ex.InnerException.Message.Contains("Could not establish trust relationship for the SSL/TLS secure channel"))
                                {
                                    error += string.Format(", Device Current DateTime: {0}", DateTime.UtcNow);
                                }
                                error += ", Inner Exception: " + ex.InnerException.Message;
                            }
                            LOG.Warn(error);
                        }
                        catch (Exception ex)
                        {
                            _tacDevicePolicy.PolicyErrorCode = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.MicroserviceNoProxy.GetHashCode();
                            _tacDevicePolicy.PolicyErrorMsg = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.MicroserviceNoProxy;                   

                            error = "Kinesis Put Record Failure No Proxy, Exception: " + ex.Message;
                            if (ex.InnerException != null)
                            {
                                error += ", Inner Exception: " + ex.InnerException.Message;
                            }
                            LOG.Warn(error);
                        }
                    }
                    // Reached only when every pass failed, or when retries was zero or less, in
                    // which case both messages are empty. Each non-empty message produces one
                    // event-log entry and one error log line.
                    if(!string.IsNullOrEmpty(proxyError))
                    {
                        EventLogUtils.WriteEntryInEvents(proxyError, EventLogEntryType.Information, WindowsEventCodes.TransferUploadProxyFailure,
                                  ProviderName, EventLogEntryType.Error);
                        LOG.Error(proxyError);
                    }

                    if (!string.IsNullOrEmpty(error))
                    {
                        EventLogUtils.WriteEntryInEvents(error, EventLogEntryType.Information, WindowsEventCodes.TransferUploadProxyFailure,
                                  ProviderName, EventLogEntryType.Error);
                        LOG.Error(error);
                    }
                }
                else
                {
                    // Offline: the loop does not run and response stays null.
                    _tacDevicePolicy.PolicyErrorCode = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.DeviceOffline.GetHashCode();
                    _tacDevicePolicy.PolicyErrorMsg = Enums.DevicePolicyEnums.PolicyErrorStatusEnum.DeviceOffline;                    

                    LOG.Warn("No Internet Available");
                }

            }
            catch (Exception e)
            {
                // Logs at error level, where the SDK route logs a warning, and returns the
                // response as it stood.
                LOG.Error("Exception while Put-Record-Request.\n" + e);
            }
            finally
            {               
                // Same PolicyValue computation as the SDK route, run on every exit, from the last
                // list fetched here.
                _tacDevicePolicy.PolicyValue = _tacDevicePolicy.GetPolicyValue(fullProxyList, "|", "NA", new string[] { "GPO" });                
            }

            return response;
        }

        /// <summary>
        /// Always false; a stream holds records rather than named files.
        /// </summary>
        public override bool FileExists(string container, string fileName)
        {
            return false;
        }

        /// <summary>
        /// The names of the Kinesis streams (all pages of ListStreams); empty when they cannot be listed.
        /// </summary>
        public override List<string> ListContainers()
        {
            var streams = new List<string>();
            try
            {
                ListStreamsResponse page;
                do
                {
                    // Each request starts after the last name collected so far; the first has a
                    // null start and lists from the beginning. HasMoreStreams is nullable, so only
                    // an explicit true asks for another page.
                    page = _kinesisClient.ListStreams(new ListStreamsRequest { ExclusiveStartStreamName = streams.LastOrDefault() });
                    streams.AddRange(page.StreamNames ?? new List<string>());
                } while (page.HasMoreStreams == true);
            }
            catch (Exception e)
            {
                // An exception ends the paging and is logged; the list keeps any names gathered
                // from earlier pages.
                LOG.Error("Unable to list the Kinesis streams: ", e);
            }
            return streams;
        }

        /// <summary>
        /// The shard ids of the stream (ListShards), the units a stream keeps its records in; empty when they cannot be listed.
        /// </summary>
        public override List<string> ListFiles(string container)
        {
            var shards = new List<string>();
            try
            {
                // Only the first request names the stream. ListShards accepts either a stream name
                // or a next token, not both, so follow-up requests carry only the token, and an
                // empty or null token ends the loop.
                var request = new ListShardsRequest { StreamName = container };
                do
                {
                    var page = _kinesisClient.ListShards(request);
                    shards.AddRange((page.Shards ?? new List<Shard>()).Select(shard => shard.ShardId));
                    request = new ListShardsRequest { NextToken = page.NextToken };
                } while (!string.IsNullOrEmpty(request.NextToken));
            }
            catch (Exception e)
            {
                // As with streams, the shard ids from pages fetched before the failure stay in the
                // list.
                LOG.Error("Unable to list the shards of stream " + container + ": ", e);
            }
            return shards;
        }

        /// <summary>
        /// Records in a stream cannot be deleted (as FileExists, this knows no file in a stream), so this logs and reports false.
        /// </summary>
        public override bool DeleteFile(string container, string fileName, bool wasOngoing = false)
        {
            // Nothing is sent to Kinesis; the warning records the stream and name, and false
            // reports that nothing was removed.
            LOG.WarnFormat("Records in stream [{0}] cannot be deleted, [{1}] stays", container, fileName);
            return false;
        }

        /// <summary>
        /// Records in a stream cannot be renamed (as FileExists, this knows no file in a stream), so this logs and reports false.
        /// </summary>
        public override bool RenameFile(string sourcePath, string destPath)
        {
            // Nothing is sent to Kinesis; both paths are only logged.
            LOG.WarnFormat("Records in a stream cannot be renamed: [{0}] -> [{1}]", sourcePath, destPath);
            return false;
        }

        /// <summary>
        /// First upload route. It returns true only for a write confirmed by an OK status, a
        /// sequence number and a shard id. Every false hands control back to InternalUploadFile,
        /// which may then try the SDK route.
        /// </summary>
        private bool APIGatewayPut(MemoryStream data, string destinationFileName, int retries)
        {
            try
            {
                // A missing setting counts as true, so by default this route is skipped at once
                // and the SDK route does the work, without any failure being logged here.
                bool uploadUsingCognito = TaConfigurationFile.Instance.ReadBool("transfer.uploadUsingCognito") ?? true;

                if (uploadUsingCognito)
                {
                    return false;
                }

                // Both URLs must be configured even though a call uses only one of them, chosen
                // later by whether a token exists.
                string apiGwOpenUrl = TaConfigurationFile.Instance.ReadString("transfer.kinesisOpenURL");
                string apiGwSecuredUrl = TaConfigurationFile.Instance.ReadString("transfer.kinesisSecuredURL");

                if (apiGwOpenUrl == null || apiGwSecuredUrl == null)
                {
                    return false;
                }

                // compressedData holds the bytes to send, compressed or copied unchanged, and is
                // disposed after the upload.
                using (var compressedData = new MemoryStream())
                {                   
                    // The caller identity names the MRU files, so compressed and plain payloads
                    // keep separate proxy histories.
                    var callerId = TouchpointAnalyticsClientConstants.CompressPayloadMRU;
                    if (CompressPayload)
                    {                      
                        CompressionHelper.Compress(data, compressedData);
                    }
                    else
                    {
                        callerId = TouchpointAnalyticsClientConstants.DefaultPayloadMRU;
                        // CopyTo reads from the source's current position, which
                        // InternalUploadFile set to 0 before calling.
                        data.CopyTo(compressedData);
                        data.Flush();
                    }
                    var recordResponse = KinesisAPIGatewayPutRecord(callerId ,compressedData, retries);

                    // Same success test as inside KinesisAPIGatewayPutRecord. Setting Action here
                    // also covers a direct success, where the inner method leaves it unset.
                    if (recordResponse != null && recordResponse.HttpStatusCode == System.Net.HttpStatusCode.OK && 
                        recordResponse.SequenceNumber != null && recordResponse.ShardId != null)
                    {
                        LOG.Warn(string.Format("KinesisAPIGatewayPutRecord Response: {0}", recordResponse.HttpStatusCode));
                        _tacDevicePolicy.Action = Enums.DevicePolicyEnums.ActionEnum.AwsKinesis;
                        return true;
                    }

                    var error = string.Format("Kinesis API Gateway upload failed for file[ {0} ]", destinationFileName);
                    // On failure the decision is marked as nothing having worked, and the policy
                    // gets Direct with value None, overwriting what a failed attempt left. The
                    // event-log entry adds the status and request id when a response came back.
                    _proxyOutputDecision.HadNothingWorked = true;
                    _tacDevicePolicy.CurrentValue = "None";
                    _tacDevicePolicy.Policy = Enums.DevicePolicyEnums.PolicyEnum.Direct;
                    if (recordResponse != null)
                    {
                        LOG.DebugFormat("Unsuccessful request ({0}), ID = {1}", recordResponse.HttpStatusCode, recordResponse.RequestId);
                        error += string.Format(" with response code: {0}, requestId: {1}", recordResponse.HttpStatusCode,
                            recordResponse.RequestId ?? "null");
                    }
                    LOG.Error(error);
                    EventLogUtils.WriteEntryInEvents(error, EventLogEntryType.Information, WindowsEventCodes.TransferFailedToUploadFileUsingSecuredKinesisURL,
                            ProviderName, EventLogEntryType.Error);
                    
                }
            }
            catch (Exception e)
            {
                // An exception yields false, which lets InternalUploadFile fall back to the SDK
                // route.
                LOG.Error("Exception while uploading using API Gateway Kinesis proxy: ", e);                
            }

            return false;
        }

        /// <summary>
        /// Second upload route, through the SDK and Cognito. It mirrors APIGatewayPut, but success
        /// needs only an OK status.
        /// </summary>
        private bool KinesisPut(MemoryStream data, string streamName, string destinationFileName, int retries)
        {
            using (var compressedData = new MemoryStream())
            {
                var callerId = TouchpointAnalyticsClientConstants.CompressPayloadMRU;

                if (CompressPayload)
                {
                    CompressionHelper.Compress(data, compressedData);
                }
                else
                {
                    callerId = TouchpointAnalyticsClientConstants.DefaultPayloadMRU;
                    data.CopyTo(compressedData);
                    data.Flush();
                }
                // The stream name is the container passed to InternalUploadFile; the caller
                // identity selects the MRU files.
                var response = KinesisPutRecordRequest(streamName, callerId, compressedData, retries);

                if (response != null && response.HttpStatusCode == System.Net.HttpStatusCode.OK)
                {
                    LOG.Warn(string.Format("KinesisPutRecordRequest Response: {0}", response.HttpStatusCode));
                    _tacDevicePolicy.Action = Enums.DevicePolicyEnums.ActionEnum.AwsKinesis;
                    return true;
                }

                LOG.Warn(string.Format("Kinesis Response is NULL for file [{0}]", destinationFileName));
                // On failure the same fields as in APIGatewayPut are set. The warning is logged
                // for a non-OK response as well as for a null one.
                _proxyOutputDecision.HadNothingWorked = true;
                _tacDevicePolicy.CurrentValue = "None";
                _tacDevicePolicy.Policy = Enums.DevicePolicyEnums.PolicyEnum.Direct;

                if (response != null)
                {
                    // The metadata is folded into one string in which every pair starts with a
                    // comma, for example ", a: 1, b: 2".
                    LOG.DebugFormat("Unsuccessful request ({0}), ID = {1}, Metadata: {2}", response.HttpStatusCode,
                        response.ResponseMetadata.RequestId, response.ResponseMetadata.Metadata.Aggregate("", (s1, pair) => s1 + ", " + pair.Key + ": " + pair.Value));
                }

                return false;
            }
        }


        /// <summary>
        /// Entry point from CloudClient. It resets the shared state, decrypts the file into memory,
        /// then tries the API Gateway route and, when that fails and fallback is allowed, the SDK
        /// route. The policy is saved whatever happens.
        /// </summary>
        protected override bool InternalUploadFile(string container, string destinationFileName,
            FileInfo fileToUpload, int retries)
        {
            // Must run before either route, because both write to the static decision object this
            // call fetches.
            CreateTACDevicePolicyInstance();
          
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (FileStream fileStream = fileToUpload.OpenRead())
                {
                    using (StreamReader streamReader = new StreamReader(fileStream))
                    {
                        using (StreamWriter streamWriter = new StreamWriter(memoryStream))
                        {
                            try
                            {                               
                                // The whole file is read as text and decrypted as one string.
                                // StreamWriter re-encodes the plaintext in its default UTF-8, and
                                // those are the bytes that get uploaded.
                                string content = streamReader.ReadToEnd();
                                content = CryptoUtils.DecryptString(content);                                
                                streamWriter.Write(content);
                                streamWriter.Flush();
                                // Rewinding after the write lets the route read the payload from
                                // its start.
                                memoryStream.Seek(0, SeekOrigin.Begin);

                                if (APIGatewayPut(memoryStream, destinationFileName, retries))
                                {
                                    return true;
                                }

                                // A missing setting counts as true. The stream is rewound again
                                // because APIGatewayPut may have read it to the end before
                                // failing.
                                var fallbackToCognito = TaConfigurationFile.Instance.ReadBool("transfer.FallBackToCognito") ?? true;
                                if (fallbackToCognito)
                                {
                                    memoryStream.Seek(0, SeekOrigin.Begin);
                                    return KinesisPut(memoryStream, container, destinationFileName, retries);
                                }

                                // With fallback turned off, a failed API Gateway upload is final.
                                return false;
                            }
                            catch (Exception e)
                            {
                                // A read, decryption or upload failure is logged, and the method
                                // reports false through the return at its end.
                                LOG.Error("Unable to send record to Kinesis: ", e);
                            }
                            finally
                            {
                                // Saves the policy on every path, the early returns and caught
                                // exceptions included.
                                _tacDevicePolicy.Save();
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Always true; the put methods check connectivity themselves through
        /// NetworkUtils.InternetConnectionAvailable.
        /// </summary>
        public override bool HasConnectivity()
        {
            return true;
        }
    }
}
