/*
 * Newtonsoft maps the reply's id and Token keys onto these two strings. A key that is absent
 * leaves its property null.
 */
using Newtonsoft.Json;

namespace DaltaNex.Http.Response
{
    public class UserLoginResponse
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("Token")] public string Token { get; set; }
    }
}
