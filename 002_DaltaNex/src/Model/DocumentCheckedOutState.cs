/*
 * Describes a document's checkout: whether it is checked out, by which user and activity, when it
 * was last checked out, and its msft_drive_id. The activity type is written as its enum name.
 * IsCheckedOut is a plain bool, so a payload without is_checked_out reads as false. The nullable
 * fields stay null when absent.
 */
using DaltaNex.Model.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace DaltaNex.Model
{
    /// <summary>
    ///  State representing if a document is checked out
    /// </summary>
    public class DocumentCheckedOutState
    {
        [JsonProperty("activity_id")]
        public long? ActivityId { get; set; }
        [JsonProperty("activity_type")]
        [JsonConverter(typeof(StringEnumConverter))]
        public DocumentActivityType? ActivityType { get; set; }
        [JsonProperty("checked_out_user")]
        public long? CheckedOutUser { get; set; }
        [JsonProperty("id")]
        public string? Id { get; set; }
        [JsonProperty("is_checked_out")]
        public bool IsCheckedOut { get; set; }
        [JsonProperty("last_checked_out")]
        public DateTime? LastCheckedOut { get; set; }
        [JsonProperty("msft_drive_id")]
        public string? MsftDriveId { get; set; }
        /// <summary>
        /// Set if the return has "expand=user"
        /// </summary>
        [JsonProperty("user")]
        public User? User { get; set; }
    }
}
