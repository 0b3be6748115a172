using System.Collections.Generic;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Test
{
    /// <summary>
    /// Settings used when testing a device, kept in the [Testing] section of the settings INI file
    /// and read on every access: TestMode=True, HashBucket=1..100, ProviderWhitelist and
    /// ProviderBlacklist as comma-separated provider class names.
    /// </summary>
    public class TestingProperties
    {
        private const string SECTION = "Testing";

        public static TestingProperties Instance { get; } = new TestingProperties();

        private TestingProperties()
        {
        }

        /// <summary>
        /// In test mode collected HPApps files are backed up and <see cref="HashBucket"/> applies.
        /// </summary>
        public bool TestMode
        {
            get
            {
                bool result;
                return bool.TryParse(IniFile.Read(SECTION, "TestMode"), out result) && result;
            }
        }

        /// <summary>
        /// Forces the throttling bucket (1 to 100); null when not set.
        /// </summary>
        public int? HashBucket
        {
            get
            {
                int result;
                return int.TryParse(IniFile.Read(SECTION, "HashBucket"), out result) ? result : (int?)null;
            }
        }

        /// <summary>
        /// Only these providers load when set; null when not set.
        /// </summary>
        public List<string> ProviderWhitelist
        {
            get { return ReadList("ProviderWhitelist"); }
        }

        /// <summary>
        /// These providers never load; null when not set.
        /// </summary>
        public List<string> ProviderBlacklist
        {
            get { return ReadList("ProviderBlacklist"); }
        }

        private static List<string> ReadList(string key)
        {
            var value = IniFile.Read(SECTION, key);
            return value == null ? null : value.Split(',').Select(name => name.Trim()).Where(name => name.Length > 0).ToList();
        }
    }
}
