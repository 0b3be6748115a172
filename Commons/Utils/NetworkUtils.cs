using System.Net.NetworkInformation;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// The state of this machine's network.
    /// </summary>
    public static class NetworkUtils
    {
        /// <summary>
        /// True when a network interface other than loopback is up.
        /// </summary>
        public static bool InternetConnectionAvailable
        {
            get { return NetworkInterface.GetIsNetworkAvailable(); }
        }
    }
}
