/*
 * Holds user-level settings: the environment the user signed in against, the environment now
 * selected, and a map of per-environment string properties. The constructor sets both enums to
 * Production and starts an empty map. StringEnumConverter writes the enums to JSON as their names,
 * not as numbers, so they stay readable.
 */
using System.Collections.Generic;
using DaltaNex.Config.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace DaltaNex.Config
{
    public class UserConfig
    {
        public UserConfig()
        {
            AuthedEnvironment = ConfigurationEnvironment.Production;
            Environment = ConfigurationEnvironment.Production;
            EnvironmentProperties = new Dictionary<string, string>();
        }

        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("AuthedEnvironment")]
        public ConfigurationEnvironment AuthedEnvironment { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("Environment")]
        public ConfigurationEnvironment Environment { get; set; }

        [JsonProperty("EnvironmentProperties")]
        public Dictionary<string, string> EnvironmentProperties { get; set; }
    }
}
