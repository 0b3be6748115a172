/*
 * A write-only Newtonsoft converter that flattens an HPAppsBaseDataClass into one JSON object. The
 * object holds AppSession properties under "S."-prefixed keys, then the entries of the Fields
 * dictionary under their own keys, and last Instance. DateTime values are written as
 * invariant-culture strings such as 20240105T093000 rather than as JSON dates.
 */
using System;
using System.Globalization;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

using IXVEVO.TouchpointAnalyticsClient.API.Providers.HPApps.Json;



namespace IXVEVO.TouchpointAnalyticsClient.API.Providers.HPApps
{
    class HPAppsJsonConverter : JsonConverter
    {
        /// <summary>
        /// Read once per converter instance and reused for every object written.
        /// </summary>
        PropertyInfo[] _sessionProperties = typeof(AppSession).GetProperties();

        public override bool CanConvert(Type objectType)
        {
            return (objectType == typeof(HPAppsBaseDataClass));
        }

        public override bool CanRead
        {
            get { return false; }
        }

        public override object ReadJson(JsonReader reader, Type objectType, Object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override void WriteJson(JsonWriter writer, Object value, JsonSerializer serializer)
        {
            var dataClassObj = (HPAppsBaseDataClass)value;
            // For a null object or a null session, nothing at all is written to the writer.
            if (dataClassObj == null || dataClassObj.AppSession == null) return;

            var j = new Newtonsoft.Json.Linq.JObject();

            // Serialize the App Session Properties
            var appSession = dataClassObj.AppSession;
            foreach (PropertyInfo sp in _sessionProperties)
            {
                // The key comes from each session property's JsonPropertyAttribute, so every
                // AppSession property is expected to carry one; a property named "start" in JSON
                // becomes "S.start".
                var jprop = (JsonPropertyAttribute)Attribute.GetCustomAttribute(sp, typeof(JsonPropertyAttribute));
                if (sp.PropertyType == typeof(DateTime))
                {
                    var dt = sp.GetValue(appSession);
                    if (dt != null)
                    {
                        // Fixed compact stamp in the Gregorian calendar: four-digit year, month,
                        // day, a literal T, then 24-hour time with no separators.
                        var dtFormatted = string.Format(CultureInfo.InvariantCulture, "{0:yyyyMMdd'T'HHmmss}", dt);
                        j.Add("S." + jprop.PropertyName, Newtonsoft.Json.Linq.JToken.FromObject(dtFormatted));
                    }
                }
                else
                {
                    var propertyValue = sp.GetValue(appSession);
                    if (propertyValue != null)
                    {
                        // Session properties whose value is null are left out of the output rather
                        // than written as null.
                        j.Add("S." + jprop.PropertyName, Newtonsoft.Json.Linq.JToken.FromObject(propertyValue));
                    }
                }
            }

            // Serialize the App Fields
            foreach (var f in dataClassObj.Fields)
            {
                if (f.Value != null)
                {
                    // The type must match exactly, so only DateTime gets the compact stamp; other
                    // date types go through JToken.FromObject unchanged.
                    if (f.Value.GetType() == typeof(DateTime))
                    {
                        var dtFormatted = string.Format(CultureInfo.InvariantCulture, "{0:yyyyMMdd'T'HHmmss}", f.Value);
                        // JObject.Add throws on a repeated key, so a field key must not clash with
                        // an "S." session key or with the Instance key.
                        j.Add(f.Key, Newtonsoft.Json.Linq.JToken.FromObject(dtFormatted));
                    }
                    else
                    {
                        j.Add(f.Key, Newtonsoft.Json.Linq.JToken.FromObject(f.Value));
                    }
                }
            }

            // The Instance key is taken from the attribute on DataClass.Instance, so renaming it
            // there also changes the output here.
            var instanceprop = (JsonPropertyAttribute)Attribute.GetCustomAttribute(typeof(Commons.Objects.DataClass).GetProperty("Instance"), typeof(JsonPropertyAttribute));
            j.Add(instanceprop.PropertyName, dataClassObj.Instance);

            j.WriteTo(writer);
        }
    }
}
