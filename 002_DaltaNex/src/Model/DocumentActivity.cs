/*
 * Records one user's activity on a document: check-in, check-out and last-access times, the
 * activity type written as its enum name, and the msft_drive_id. Id is omitted from JSON when
 * null. UserId is not nullable, so it reads as 0 when absent.
 */
using DaltaNex.Model.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace DaltaNex.Model
{
    public class DocumentActivity
    {
        [JsonProperty("checked_in_date")]
        public DateTime? CheckedInDate { get; set; }
        [JsonProperty("checked_out_date")]
        public DateTime? CheckedOutDate { get; set; }
        [JsonProperty("document_id")]
        public string? DocumentId { get; set; }
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public long? Id { get; set; }
        [JsonProperty("last_accessed")]
        public DateTime? LastAccessed { get; set; }
        [JsonProperty("activity_type")]
        [JsonConverter(typeof(StringEnumConverter))]
        public DocumentActivityType? Type { get; set; }
        [JsonProperty("user_id")]
        public long UserId { get; set; }
        [JsonProperty("msft_drive_id")]
        public string? MsftDriveId { get; set; }
    }
}
