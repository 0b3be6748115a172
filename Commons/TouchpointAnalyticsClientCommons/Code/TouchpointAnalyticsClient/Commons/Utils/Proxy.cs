using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Enums;
using IXVEVO.TouchpointAnalyticsClient.Commons.Model;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// The proxies an upload may go through, and whether a proxy that asks for credentials may be
    /// given the user's or the machine's.
    /// </summary>
    public static class Proxy
    {
        /// <summary>
        /// The proxy groups that apply to <paramref name="url"/>: the machine's proxy
        /// (WebRequest.GetSystemWebProxy(); under Mono the http_proxy environment variable) as a
        /// System group, then the proxies of the configuration list "transfer.proxies" (pushed by
        /// policy) as a GPO group. A proxy that the URL bypasses does not apply; loopback URLs
        /// bypass every proxy. Empty when none applies.
        /// </summary>
        public static List<ProxyList> GetAllProxyURLList(string url)
        {
            var groups = new List<ProxyList>();
            var uri = new Uri(url);

            IWebProxy system = WebRequest.GetSystemWebProxy();
            if (system != null && !system.IsBypassed(uri))
            {
                AddGroup(groups, DevicePolicyEnums.PolicyEnum.System, new List<string> { system.GetProxy(uri).ToString() });
            }

            var policy = (TaConfigurationFile.Instance.ReadList<string>("transfer.proxies") ?? new List<string>())
                .Where(proxy => !string.IsNullOrWhiteSpace(proxy) && !new WebProxy(proxy).IsBypassed(uri))
                .ToList();
            AddGroup(groups, DevicePolicyEnums.PolicyEnum.GPO, policy);

            return groups;
        }

        /// <summary>
        /// After a 407, retry as the logged-on user ("transfer.userAuthProxy", false by default).
        /// </summary>
        public static bool IsEnableUserAuthProxy()
        {
            return TaConfigurationFile.Instance.ReadBool("transfer.userAuthProxy") ?? false;
        }

        /// <summary>
        /// After a 407, retry as the machine account ("transfer.computerAuthProxy", false by default).
        /// </summary>
        public static bool IsEnableComputerAuthProxy()
        {
            return TaConfigurationFile.Instance.ReadBool("transfer.computerAuthProxy") ?? false;
        }

        private static void AddGroup(List<ProxyList> groups, DevicePolicyEnums.PolicyEnum method, List<string> proxies)
        {
            if (proxies.Count > 0)
            {
                groups.Add(new ProxyList { ProxyMethod = method, ListOfProxy = proxies });
            }
        }
    }
}
