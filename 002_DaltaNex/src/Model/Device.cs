/*
 * Holds a device's shard_api and shard_foundry values, the server public key from "pky", and its
 * id. SharedSecret is excluded from JSON in both directions.
 */
using Newtonsoft.Json;

namespace DaltaNex.Model
{
    public class Device
    {
        [JsonProperty("shard_api")]
        public string? ShardApi { get; set; }
        [JsonProperty("shard_foundry")]
        public string? ShardFoundry { get; set; }
        [JsonProperty("pky")]
        public string? ServerPublicKey { get; set; }
        [JsonIgnore]
        public string? SharedSecret { get; set; }
        [JsonProperty("device_id")]
        public string? DeviceId { get; set; }
    }
}
