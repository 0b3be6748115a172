using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Enums;
using IXVEVO.TouchpointAnalyticsClient.Commons.Model;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Helper
{
    /// <summary>
    /// The outcome of the last upload: which way it went out (directly or through which proxy),
    /// whether it worked and the last error. Saved after every upload.
    /// </summary>
    public class TACDevicePolicy
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(TACDevicePolicy));

        private static readonly string FilePath = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "DevicePolicy.json");

        /// <summary>
        /// What the upload did.
        /// </summary>
        public DevicePolicyEnums.ActionEnum Action { get; set; }

        /// <summary>
        /// Whether the upload succeeded.
        /// </summary>
        public DevicePolicyEnums.ActionStatusEnum ActionStatus { get; set; }

        /// <summary>
        /// The way that was used: Direct, or the kind of the proxy group.
        /// </summary>
        public DevicePolicyEnums.PolicyEnum Policy { get; set; }

        /// <summary>
        /// The proxy used, "Direct", or "None" when nothing worked.
        /// </summary>
        public string CurrentValue { get; set; }

        /// <summary>
        /// The number of <see cref="PolicyErrorMsg"/>.
        /// </summary>
        public long PolicyErrorCode { get; set; }

        /// <summary>
        /// The last error; None after a success.
        /// </summary>
        public DevicePolicyEnums.PolicyErrorStatusEnum PolicyErrorMsg { get; set; }

        /// <summary>
        /// The kind of the proxy group that worked.
        /// </summary>
        public string Method { get; set; }

        /// <summary>
        /// The proxies that applied to the upload, as made by <see cref="GetPolicyValue"/>.
        /// </summary>
        public string PolicyValue { get; set; }

        /// <summary>
        /// The value recorded for a proxy of <paramref name="proxies"/> that worked: the proxy used.
        /// </summary>
        public string GetCurrentValue(List<string> proxies, string usedProxy)
        {
            return usedProxy;
        }

        /// <summary>
        /// The proxies of <paramref name="groups"/> joined with <paramref name="separator"/>. A group whose
        /// kind is in <paramref name="specialMethods"/> (proxies pushed by policy) is named by its kind
        /// instead of its proxies. No group, or no proxy, gives <paramref name="emptyValue"/>.
        /// </summary>
        public string GetPolicyValue(List<ProxyList> groups, string separator, string emptyValue, string[] specialMethods)
        {
            var values = (groups ?? new List<ProxyList>())
                .SelectMany(group => specialMethods.Contains(group.GetDeviceProxyMethodValue())
                    ? new List<string> { group.GetDeviceProxyMethodValue() }
                    : (group.ListOfProxy ?? new List<string>()))
                .ToList();
            return values.Count == 0 ? emptyValue : string.Join(separator, values);
        }

        /// <summary>
        /// Writes the record, with the time of writing, as JSON to <c>&lt;CommonDataFolderPath&gt;/DevicePolicy.json</c>; the kinds
        /// and errors are written by name. A failure is only logged.
        /// </summary>
        public void Save()
        {
            try
            {
                var record = JObject.FromObject(this, JsonSerializer.Create(new JsonSerializerSettings { Converters = { new StringEnumConverter() } }));
                record["Time"] = DateTime.UtcNow;
                FileSystemUtils.ReplaceAllText(FilePath, record.ToString());
            }
            catch (Exception e)
            {
                LOG.Warn("Device policy record could not be saved: " + e.Message);
            }
        }
    }
}
