using System.Collections.Generic;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Newtonsoft.Json;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Management
{
    /// <summary>
    /// Counts the data classes each provider produced since the client was last launched, in a
    /// small JSON file (provider name to count) in the external apps' folder.
    /// </summary>
    public static class ExternalAppQuotaManager
    {
        private static readonly object _lock = new object();
        private static readonly string USAGE_FILE = Path.Combine(ExternalAppsConstants.BASE_FOLDER, "QuotaUsage.json");

        /// <summary>
        /// Adds <paramref name="count"/> to the usage of <paramref name="name"/>.
        /// </summary>
        internal static void AddQuotaUsage(string name, int count)
        {
            lock (_lock)
            {
                var usage = File.Exists(USAGE_FILE)
                    ? JsonConvert.DeserializeObject<Dictionary<string, long>>(File.ReadAllText(USAGE_FILE))
                    : new Dictionary<string, long>();
                long used;
                usage.TryGetValue(name, out used);
                usage[name] = used + count;
                FileSystemUtils.ReplaceAllText(USAGE_FILE, JsonConvert.SerializeObject(usage));
            }
        }

        /// <summary>
        /// Clears the usage of every provider.
        /// </summary>
        public static void ResetQuotaUsage()
        {
            lock (_lock)
            {
                if (File.Exists(USAGE_FILE))
                {
                    File.Delete(USAGE_FILE);
                }
            }
        }
    }
}
