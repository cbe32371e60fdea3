/*
 * Turns JSON text into models: either a list read from a top-level "results" key, or a single
 * object. JsonToModel logs parse and mapping errors rather than throwing them.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using NLog;
using ErrorEventArgs = Newtonsoft.Json.Serialization.ErrorEventArgs;

namespace DaltaNex.Util.Json {
    public static class JsonConvertUtil {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static List<T> JsonToModelCollection<T>(string result) {
            // JObject.Parse throws on invalid JSON or a top-level array, so unlike JsonToModel
            // this method can raise an exception.
            if (JObject.Parse(result).TryGetValue("results", out var resultsObject))
                return resultsObject.ToObject<List<T>>();
            // A missing "results" key is logged and gives an empty list, not null.
            Logger.Debug("Result List for Json to model Call {result}", result);
            return new List<T>();
        }

        public static T JsonToModel<T>(string result) {
            try {
                var parsed = JToken.Parse(result);
                // A document.meta_data that is not an array is removed with its property, so it
                // comes through as unset instead of failing the typed mapping.
                if (parsed["document"] != null) {
                    if (parsed["document"]["meta_data"] != null &&
                        parsed["document"]["meta_data"].Type != JTokenType.Array) {
                        parsed["document"]["meta_data"].Parent.Remove();
                    }
                }

                // The handler marks each member error as handled, so a bad field is skipped and
                // the rest still map.
                return JsonConvert.DeserializeObject<T>(parsed.ToString(),
                    new JsonSerializerSettings {Error = HandleDeserializationError});
            }
            catch (System.Exception e) {
                Logger.Trace(e, "Unable to parse json");
                // Invalid JSON gives the type's default, which is null for classes.
                return default(T);
            }
        }

        private static void HandleDeserializationError(object sender, ErrorEventArgs errorArgs) {
            Logger.Trace("Unable to Deserialize {message}", errorArgs.ErrorContext.Error.Message);
            // Setting Handled stops Newtonsoft from rethrowing the error.
            errorArgs.ErrorContext.Handled = true;
        }
    }
}
