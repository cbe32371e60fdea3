/*
 * Holds a role name and a list of cabinet ids; either stays null when absent from JSON.
 */
using Newtonsoft.Json;

namespace DaltaNex.Model
{
    public class UserRoleOption
    {
        [JsonProperty("cabinets")]
        public List<long>? Cabinets { get; set; }

        [JsonProperty("role")]
        public string? Role { get; set; }
    }
}
