/*
 * Wraps a JSON payload whose value sits under a "data" key.
 */
using Newtonsoft.Json;

namespace DaltaNex.Repository.Api
{
    public class ApiResponseData<T>
    {
        [JsonProperty("data")]
        public T Data { get; set; }
    }
}
