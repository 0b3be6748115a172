namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils
{
    using log4net;
    using System.Text;
    using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
    using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
    using System.Security.Cryptography;
    using System.Globalization;
    using IXVEVO.TouchpointAnalyticsClient.Commons.Test;

    /// <summary>
    /// Represents the logic that will determine if a machine is going to be throttled, also taking into account the configuration
    /// </summary>
    internal class Throttling
    {
        private static ILog LOG = LogManager.GetLogger(typeof(Throttling));

        public static bool IsThrottled(Unit unit)
        {
            // When the key is missing, the threshold is 101. Hashes range from 1 to 100, so no
            // machine is throttled.
            int confThreshold = TaConfigurationFile.Instance.ReadInt("transfer.throttlingPercentage") ?? 101;
            // The hash depends only on these three fields, so a given machine always lands in the
            // same bucket across runs.
            int hash = Throttling.CalculateMD5Hash(unit.SerialNumber + unit.EventCountryCode + unit.Uuid);

            LOG.DebugFormat("Throttle from configuration: {0}; mine: {1}", confThreshold, hash);

            // A machine is throttled only when its bucket is above the threshold. A threshold of
            // 30 lets buckets 1 to 30 send, which is about 30% of machines.
            if (hash > confThreshold)
            {
                LOG.WarnFormat("*** MACHINE THROTTLED: {0} ***", hash);
                return true;
            }
            else
            {
                return false;
            }
        }

        private static int CalculateMD5Hash(string input)
        {
            // For testing purpose, we can force the hash bucket
            if ((TestingProperties.Instance.TestMode) && (TestingProperties.Instance.HashBucket.HasValue))
            {
                return TestingProperties.Instance.HashBucket.Value;
            }


            // step 1, calculate MD5 hash from input
            byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
            byte[] hash;
            using (MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                hash = md5.ComputeHash(inputBytes);
            }

            // oddly weird way to transform BYTE[] into string (according to documentation)
            StringBuilder sb = new StringBuilder();

            if (hash.Length < 7)
            {
                LOG.DebugFormat("Something wrong happened generating hash code: ", hash);
                return 0;
            }

            // Only the last 7 bytes are used, giving 14 hex digits. That fits in a positive long,
            // so Parse cannot overflow or go negative.
            for (int i = hash.Length - 7; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }

            // The remainder is from 0 to 99, so adding 1 gives a bucket from 1 to 100.
            return (int)((long.Parse(sb.ToString(), NumberStyles.HexNumber) % 100) + 1);
        }
    }
}
