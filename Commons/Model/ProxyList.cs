using System.Collections.Generic;
using IXVEVO.TouchpointAnalyticsClient.Commons.Enums;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Model
{
    /// <summary>
    /// One group of proxies that came from the same place (the machine's settings or a policy).
    /// Stored with XmlSerializer in the most-recently-used files.
    /// </summary>
    public class ProxyList
    {
        /// <summary>
        /// The proxy URLs of the group; may be null.
        /// </summary>
        public List<string> ListOfProxy { get; set; }

        /// <summary>
        /// Where the group came from.
        /// </summary>
        public DevicePolicyEnums.PolicyEnum ProxyMethod { get; set; }

        /// <summary>
        /// The name of <see cref="ProxyMethod"/>, as recorded in the device policy.
        /// </summary>
        public string GetDeviceProxyMethodValue()
        {
            return ProxyMethod.ToString();
        }
    }
}
