using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Whose data may be kept on this device.
    /// </summary>
    public static class OwnerShipUtils
    {
        /// <summary>
        /// Whether the history of the named provider (or record type, e.g. "Unit") may be kept:
        /// the user's consent to data processing covers every provider.
        /// </summary>
        public static bool GetProviderHasConsent(string name)
        {
            return ConsentRecord.Load().ProcessData;
        }
    }
}
