namespace IXVEVO.TouchpointAnalyticsClient.Commons.Helper
{
    /// <summary>
    /// What the uploads of this process have found out about the network: one shared instance,
    /// whose flags are only ever raised.
    /// </summary>
    public class ProxyOutputDecision
    {
        private static readonly ProxyOutputDecision Instance = new ProxyOutputDecision();

        private ProxyOutputDecision()
        {
        }

        /// <summary>
        /// The shared instance.
        /// </summary>
        public static ProxyOutputDecision GetProxyOpDecisionInstance()
        {
            return Instance;
        }

        /// <summary>
        /// A proxy applied to an upload URL.
        /// </summary>
        public bool IsCurrentProxyPresent { get; set; }

        /// <summary>
        /// An upload went through a proxy.
        /// </summary>
        public bool HadProxyWorked { get; set; }

        /// <summary>
        /// An upload went through without a proxy.
        /// </summary>
        public bool HadDirectWorked { get; set; }

        /// <summary>
        /// An upload failed every way.
        /// </summary>
        public bool HadNothingWorked { get; set; }
    }
}
