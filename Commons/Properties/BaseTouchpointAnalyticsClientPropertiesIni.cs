using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Properties
{
    /// <summary>
    /// The user's general settings, kept in the [General] section of the settings INI file and
    /// read or written on every access. An absent value gives what a fresh install has.
    /// </summary>
    public static class BaseTouchpointAnalyticsClientPropertiesIni
    {
        private const string SECTION = "General";

        /// <summary>
        /// Whether collected data may be uploaded (true on a fresh install).
        /// </summary>
        public static bool TransmissionEnabled
        {
            get { return ReadBool("TransmissionEnabled") ?? true; }
            set { IniFile.Write(SECTION, "TransmissionEnabled", value.ToString()); }
        }

        /// <summary>
        /// Whether the configuration file may be updated (true on a fresh install).
        /// </summary>
        public static bool ConfigFileUpdateEnabled
        {
            get { return ReadBool("ConfigFileUpdateEnabled") ?? true; }
            set { IniFile.Write(SECTION, "ConfigFileUpdateEnabled", value.ToString()); }
        }

        /// <summary>
        /// Account the device reports under (empty on a fresh install).
        /// </summary>
        public static string AccountName
        {
            get { return IniFile.Read(SECTION, "AccountName") ?? string.Empty; }
            set { IniFile.Write(SECTION, "AccountName", value); }
        }

        /// <summary>
        /// Whether the JSON files are kept after upload (false on a fresh install).
        /// </summary>
        public static bool JsonRetention
        {
            get { return ReadBool("JsonRetention") ?? false; }
            set { IniFile.Write(SECTION, "JsonRetention", value.ToString()); }
        }

        /// <summary>
        /// The user's answer to the opt-in question: null until answered, and after a cancel.
        /// </summary>
        public static bool? OptIn
        {
            get { return ReadBool("OptIn"); }
            set { IniFile.Write(SECTION, "OptIn", value.HasValue ? value.Value.ToString() : string.Empty); }
        }

        private static bool? ReadBool(string key)
        {
            bool result;
            return bool.TryParse(IniFile.Read(SECTION, key), out result) ? result : (bool?)null;
        }
    }
}
