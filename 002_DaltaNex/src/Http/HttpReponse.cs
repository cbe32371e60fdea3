/*
 * Carries one untyped data object under the JSON key "data".
 */
using Newtonsoft.Json;

namespace DaltaNex.Http
{
    public class HttpReponse
    {
        [JsonProperty("data")]
        public object? Data { get; set; }        
    }
}
