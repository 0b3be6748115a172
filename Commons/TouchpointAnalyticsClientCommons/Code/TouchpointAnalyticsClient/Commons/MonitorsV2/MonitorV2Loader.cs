using System.Collections.Generic;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.MonitorsV2
{
    /// <summary>
    /// Loads the V2 monitors from the MonitorsV2 folder of the install, with no white or black list.
    /// </summary>
    public class MonitorV2Loader : DynamicTypeLoader<MonitorV2>
    {
        protected override List<string> Whitelist
        {
            get { return null; }
        }

        protected override List<string> Blacklist
        {
            get { return null; }
        }

        protected override string SearchDirectory
        {
            get { return Path.Combine(TouchpointAnalyticsClientConstants.BaseExecutablePath, "MonitorsV2"); }
        }
    }
}
