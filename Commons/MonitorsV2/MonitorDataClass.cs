using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2
{
    /// <summary>
    /// Base of the records of the V2 monitors; each monitor's record type derives from it and
    /// names its own record key. They are sent with the next event file.
    /// </summary>
    public abstract class MonitorDataClass : DataClass
    {
    }
}
