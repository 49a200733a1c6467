using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace SyncRestClient.Models
{
    /// <summary>
    /// A Newtonsoft JSON converter that works in one direction only: it turns a JSON object into a
    /// Dictionary&lt;string, string&gt;. Each value is stored as text, and writing is not
    /// supported.
    /// </summary>
    class StringDictionaryConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Serializing through this converter throws, so it can only be used for reading.
            throw new NotSupportedException();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>();

            // A JSON null gives an empty dictionary, never a null one.
            if (reader.TokenType == JsonToken.Null)
            {
                return dictionary;
            }

            JObject jsonObject = JObject.Load(reader);
            foreach (var item in jsonObject)
            {
                // Each value is flattened with JToken.ToString. For {"a":1,"b":{"c":2}}, "a" maps
                // to "1" and "b" maps to the nested object written out as JSON text.
                dictionary.Add(item.Key, item.Value.ToString());
            }

            return dictionary;
        }

        public override bool CanConvert(Type objectType)
        {
            // Matches only the exact type Dictionary<string, string>, so derived types and other
            // dictionary types are not handled.
            return objectType == typeof(Dictionary<string, string>);
        }
    }
}
