using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.MonitorsV2
{
    /// <summary>
    /// The records a monitor kept since they were last sent, in one file per monitor:
    /// Monitor-History/Cache/&lt;monitor class&gt;.json, one record per line (a sub-folder, so that
    /// the monitor files sent as they are never mix with it). The monitor appends; the provider
    /// run takes them all.
    /// </summary>
    public class MonitorCache : SerializedCache
    {
        private MonitorCache(MonitorV2 monitor)
            : base(Path.Combine(TouchpointAnalyticsClientConstants.MONITOR_HISTORY_FOLDER, "Cache", monitor.GetType().Name + ".json"),
                   monitor.DataClassType, monitor.GetType().Name, int.MaxValue)
        {
        }

        /// <summary>
        /// The cache of <paramref name="monitor"/>.
        /// </summary>
        public static MonitorCache ForMonitor(MonitorV2 monitor)
        {
            return new MonitorCache(monitor);
        }

        /// <summary>
        /// Returns the cached records and empties the cache.
        /// </summary>
        public IEnumerable<MonitorDataClass> PopAll()
        {
            LoadFromFile<MonitorDataClass>(false, null);
            var records = DeserealizedList.Cast<MonitorDataClass>().ToList();
            if (BackingFile.Exists)
            {
                BackingFile.Delete();
                HashStore.Instance.UpdateHash(BackingFile.FullName);
            }
            return records;
        }
    }
}
