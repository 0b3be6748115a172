using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Json
{
    /// <summary>
    /// Turns records kept by other parts of the client into the event file's record shape.
    /// </summary>
    public static class TouchpointAnalyticsClientJsonConverter
    {
        /// <summary>
        /// Reads <paramref name="content"/>, a JSON array of flat records (or a single record), and
        /// returns each record wrapped in an object keyed by its record key, as event files hold
        /// them: [{"ClassID": "7.50", "1": "app"}] gives [{"7.50": {"1": "app"}}]. The key is the
        /// record's <paramref name="keyProperty"/> value, which is taken out of the record, or
        /// <paramref name="classKey"/> when the record has none.
        /// </summary>
        public static IEnumerable<JToken> ParseJTokenList(string classKey, string content, string keyProperty)
        {
            var parsed = JToken.Parse(content);
            var records = parsed is JArray ? parsed.Children<JObject>().ToList() : new List<JObject> { (JObject)parsed };
            var result = new List<JToken>();
            foreach (var record in records)
            {
                var key = classKey;
                var keyToken = record[keyProperty];
                if (keyToken != null && keyToken.Type != JTokenType.Null)
                {
                    key = (string)keyToken;
                }
                record.Remove(keyProperty);
                result.Add(new JObject(new JProperty(key, record)));
            }
            return result;
        }
    }
}
