// Stand-in for the one type that DaltaNex's Document takes from Microsoft.Graph. The only served
// Microsoft.Graph that has Entity (4.54.0) needs Microsoft.Graph.Core 2.x, which no registry here
// serves; with the Core 3.x that a restore takes instead, Newtonsoft throws TypeLoadException on
// any Entity. This holds Entity with its id alone.
using Newtonsoft.Json;

namespace Microsoft.Graph
{
    public class Entity
    {
        [JsonProperty("id")]
        public string? Id { get; set; }
    }
}
