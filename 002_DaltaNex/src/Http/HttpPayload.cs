/*
 * Pairs an HttpAction with an untyped data object under the JSON keys "action" and "data".
 */
using Newtonsoft.Json;

namespace DaltaNex.Http
{
    public class HttpPayload
    {
        [JsonProperty("action")]
        public HttpAction? Action { get; set; }
        [JsonProperty("data")]
        public object? Data { get; set; }
    }
}
