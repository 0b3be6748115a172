/*
 * The JSON shape of one data class's metadata: its name, an "id" read into Key, a version, and its
 * field list. Newtonsoft reads these internal properties because of their JsonProperty attributes.
 */
using System;
using Newtonsoft.Json;
using System.Collections.Generic;

using IXVEVO.TouchpointAnalyticsClient.API.Providers.HPApps.Meta;



namespace IXVEVO.TouchpointAnalyticsClient.API.Providers.HPApps.Json
{
    class HPAppDataClassJsonMetadata
    {
        [JsonProperty("name")]
        internal string Name { get; set; }

        [JsonProperty("id")]
        internal string Key { get; set; }

        [JsonProperty("version")]
        internal string Version { get; set; }

        [JsonProperty("fields")]
        internal List<HPAppFieldMetadata> Fields { get; set; }
    }
}
