using System;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using log4net;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Helper
{
    /// <summary>
    /// The device's enrollment in device management, as the management agent records it in
    /// <c>&lt;CommonDataFolderPath&gt;/DaaS/enrollment.json</c>: <c>{"enrolled": true, "token": "..."}</c>.
    /// </summary>
    public static class DaasHelper
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(DaasHelper));

        private static readonly string EnrollmentFile = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "DaaS", "enrollment.json");

        /// <summary>
        /// True when the agent recorded the device as enrolled; false without a record.
        /// </summary>
        public static bool DeviceIsEnrolled
        {
            get { return (bool?)ReadEnrollment()?["enrolled"] ?? false; }
        }

        /// <summary>
        /// The agent's record, or null when there is none or it cannot be read.
        /// </summary>
        internal static JObject ReadEnrollment()
        {
            if (!File.Exists(EnrollmentFile))
            {
                return null;
            }

            try
            {
                return JObject.Parse(File.ReadAllText(EnrollmentFile));
            }
            catch (Exception e)
            {
                LOG.Warn("Enrollment record " + EnrollmentFile + " cannot be read: " + e.Message);
                return null;
            }
        }
    }
}
