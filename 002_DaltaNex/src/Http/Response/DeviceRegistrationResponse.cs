/*
 * Newtonsoft maps the keys code, id, last_referernce and user_id onto these properties. A key
 * missing from the reply leaves its property null.
 */
using Newtonsoft.Json;

namespace DaltaNex.Http.Response
{
    public class DeviceRegistrationResponse
    {
        [JsonProperty("code")] public string Code { get; set; }
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("last_referernce")] public string? LastReference { get; set; }
        [JsonProperty("user_id")] public string? UserId { get; set; }
    }
}
