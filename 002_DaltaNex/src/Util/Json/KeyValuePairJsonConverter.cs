using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DaltaNex.Util.Json {
    /// <summary>
    ///     This class provides conversion logic for serializing and de-serializing
    ///     an object of type "KeyValuePair" to something that does not crash Salesforce all
    ///     the time.  By default, if passing a list of objects of type KeyValuePair to Salesforce,
    ///     it can cause issues with INSERT and UPDATE operations.  The serialized JSON
    ///     is not able to be converted and thus the SF REST API fails.
    ///     It will do this if the key is a number.  So, .. well .. this will fix that.
    /// </summary>
    public partial class KeyValuePairJsonConverter : JsonConverter {
        /// <summary>
        /// Each pair becomes its own one-property object, as in [{"k1":"v1"},{"k2":"v2"}].
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {
            var pairs = value as List<KeyValuePair<string, string>>;
            writer.WriteStartArray();
            if (pairs != null)
                foreach (var pair in pairs) {
                    writer.WriteStartObject();
                    writer.WritePropertyName(pair.Key);
                    writer.WriteValue(pair.Value);
                    writer.WriteEndObject();
                }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Reads the array that WriteJson writes back into a list, one pair per property.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer) {
            var list = new List<KeyValuePair<string, string>>();
            foreach (var item in JArray.Load(reader).Children<JObject>())
                foreach (var property in item.Properties())
                    list.Add(new KeyValuePair<string, string>(property.Name, property.Value.ToObject<string>()));
            return list;
        }

        public override bool CanConvert(Type objectType) =>
            objectType == typeof(List<KeyValuePair<string, string>>);
    }
}
