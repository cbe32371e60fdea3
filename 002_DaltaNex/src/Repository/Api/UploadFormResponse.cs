using Newtonsoft.Json;

namespace DaltaNex.Repository.Api
{
    /// <summary>
    /// The form that a file is uploaded with: the URL to post to and the fields posted beside the file.
    /// </summary>
    public class UploadFormResponse
    {
        [JsonProperty("url")]
        public string URL { get; set; } = string.Empty;

        [JsonProperty("fields")]
        public Dictionary<string, string> Fields { get; set; } = new();
    }
}
