using IXVEVO.TouchpointAnalyticsClient.Commons.Json;
using Newtonsoft.Json;
using System;

namespace IXVEVO.TouchpointAnalyticsClient.API.Providers.HPApps
{
    /// <summary>
    /// Class's storage corresponds to IXVEVO Universal application data collection's (UCS) format. It must conform to its metadata specification.
    /// </summary>
    public class AppSession
    {
        /// <summary>
        /// TouchpointAnalyticsClient version
        /// </summary>
        [JsonProperty("V")]
        public string Version { get; set; }

        /// <summary>
        /// Initiated time for application start.
        /// </summary>
        [JsonProperty("DT")]
        [JsonConverter(typeof(TouchpointAnalyticsClientDateTimeConverter))]
        public DateTime Date { get; set; }


        /// <summary>
        /// Application name, getting by AppCollectionStatus in HPApps provider.
        /// </summary>
        [JsonProperty("1")]
        public string ApplicationName { get; set; }

        /// <summary>
        /// Application version, getting by AppCollectionStatus in HPApps provider.
        /// </summary>
        [JsonProperty("2")]
        public string ApplicationVersion { get; set; }

        /// <summary>
        /// Session ID generating by DT and PID.
        /// If IXVEVO App don't collect the data for a long time, the AppCollectionStatus's DateTime will be used instead of Session.Date .
        /// </summary>
        [JsonProperty("3")]
        public string SessionId { get; set; }

        /// <summary>
        /// Seconds calculating by IXVEVO App's session.
        /// </summary>
        [JsonProperty("4")]
        public int SessionDuration { get; set; }


        /// <summary>
        /// Windows user name.
        /// </summary>
        [JsonProperty("5")]
        public string UserID { get; set; }

        /// <summary>
        /// The location of logon server.
        /// </summary>
        [JsonProperty("6")]
        public string OperatingSystemName { get; set; }

        /// <summary>
        /// Usually will be the AppName. But for "IXVEVO File Backup" app, the value will be "default"
        /// </summary>
        [JsonProperty("7")]
        public string TestFlag { get; set; }

        /// <summary>
        /// Default value: "initiated_default_setting"
        /// </summary>
        [JsonProperty("8")]
        public string initiated { get; set; } = "initiated_default_setting";

    }
}
