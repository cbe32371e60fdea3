/*
 * Holds an action name, read from and written to the JSON key "value".
 */
using Newtonsoft.Json;

namespace DaltaNex.Http
{
    public class HttpAction
    {
        [JsonProperty("value")]
        public string? Value { get; set; }
    }
}
