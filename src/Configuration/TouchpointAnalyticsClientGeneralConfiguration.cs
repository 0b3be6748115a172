/*
 * Exposes five settings as static properties that pass every read and write straight to
 * BaseTouchpointAnalyticsClientPropertiesIni and hold no state of their own, so a value set here
 * is what any later reader of that class sees. The opt-in dialog writes OptIn between
 * FileVersioning.Instance.BeginTransaction and Commit.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;

namespace IXVEVO.TouchpointAnalyticsClient.API.Configuration
{
    public sealed class TouchpointAnalyticsClientGeneralConfiguration
    {
        public static bool TransmissionEnabled
        {
            get { return BaseTouchpointAnalyticsClientPropertiesIni.TransmissionEnabled; }
            set { BaseTouchpointAnalyticsClientPropertiesIni.TransmissionEnabled = value; }
        }

        public static bool ConfigUpdateEnabled
        {
            get { return BaseTouchpointAnalyticsClientPropertiesIni.ConfigFileUpdateEnabled; }
            set { BaseTouchpointAnalyticsClientPropertiesIni.ConfigFileUpdateEnabled = value; }
        }

        public static string AccountName
        {
            get { return BaseTouchpointAnalyticsClientPropertiesIni.AccountName; }
            set { BaseTouchpointAnalyticsClientPropertiesIni.AccountName = value; }
        }

        public static bool JsonRetention
        {
            get { return BaseTouchpointAnalyticsClientPropertiesIni.JsonRetention; }
            set { BaseTouchpointAnalyticsClientPropertiesIni.JsonRetention = value; }
        }

        /// <summary>
        /// Nullable with three states: true for Yes and false for No, while the opt-in dialog also
        /// stores null when the user presses Cancel.
        /// </summary>
        public static bool? OptIn
        {
            get { return BaseTouchpointAnalyticsClientPropertiesIni.OptIn; }
            set { BaseTouchpointAnalyticsClientPropertiesIni.OptIn = value; }
        }

    }
}
