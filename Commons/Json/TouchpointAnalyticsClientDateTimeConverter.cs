/*
 * A Json.NET converter that reads and writes DateTime and DateTime? values in the compact
 * yyyyMMdd'T'HHmmss stamp, and accepts date tokens the reader has already parsed.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Json
{
    /// <summary>
    /// Reads and writes a date and time as yyyyMMdd'T'HHmmss (e.g. "20240131T235959"), local time.
    /// </summary>
    public class TouchpointAnalyticsClientDateTimeConverter : JsonConverter
    {
        /// <summary>
        /// The stamp format.
        /// </summary>
        public const string FORMAT = "yyyyMMdd'T'HHmmss";

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DateTime) || objectType == typeof(DateTime?);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                // A JSON null gives null for DateTime? but default(DateTime) for a non-nullable
                // DateTime.
                return objectType == typeof(DateTime?) ? (object)null : default(DateTime);
            }
            if (reader.TokenType == JsonToken.Date)
            {
                return (DateTime)reader.Value;
            }
            // For example, "20240131T235959" gives 31 January 2024 23:59:59 with Kind Local; any
            // other form throws a FormatException.
            return DateTime.ParseExact((string)reader.Value, FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // The value is formatted as it stands, without conversion, so a UTC value is written
            // with its UTC clock digits.
            writer.WriteValue(((DateTime)value).ToString(FORMAT, CultureInfo.InvariantCulture));
        }
    }
}
