using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Helper
{
    /// <summary>
    /// The sign-in token of an enrolled device, which opens the secured gateway URL.
    /// </summary>
    public class IDMTokenHelper
    {
        /// <summary>
        /// The shared instance.
        /// </summary>
        public static IDMTokenHelper Get { get; } = new IDMTokenHelper();

        private IDMTokenHelper()
        {
        }

        /// <summary>
        /// The token the device-management agent recorded for an enrolled device, read afresh on
        /// every call; null when the device is not enrolled or has no token.
        /// </summary>
        public string GetAuthToken()
        {
            var enrollment = DaasHelper.ReadEnrollment();
            if (enrollment == null || (bool?)enrollment["enrolled"] != true)
            {
                return null;
            }
            return (string)enrollment["token"];
        }
    }
}
