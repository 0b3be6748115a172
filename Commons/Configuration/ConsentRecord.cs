using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Configuration
{
    /// <summary>
    /// What the user agreed to, as stored by the opt-in dialog.
    /// </summary>
    public class ConsentRecord
    {
        /// <summary>
        /// True only when the user answered yes to data collection.
        /// </summary>
        public bool ProcessData { get; private set; }

        /// <summary>
        /// Reads the stored answer.
        /// </summary>
        public static ConsentRecord Load()
        {
            return new ConsentRecord { ProcessData = BaseTouchpointAnalyticsClientPropertiesIni.OptIn == true };
        }
    }
}
