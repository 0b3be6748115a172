using System;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.MonitorsV2
{
    /// <summary>
    /// A V2 monitor: found in the assemblies of the MonitorsV2 folder (public, with a
    /// parameterless constructor); it keeps its records in its <see cref="MonitorCache"/>.
    /// </summary>
    public abstract class MonitorV2
    {
        /// <summary>
        /// Type of the records the monitor keeps, a subclass of
        /// <see cref="IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.MonitorDataClass"/>.
        /// </summary>
        public abstract Type DataClassType { get; }
    }
}
