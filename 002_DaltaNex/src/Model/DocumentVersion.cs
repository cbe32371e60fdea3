/*
 * Describes one version of a document: who created, modified or deleted it, and when. It can also
 * carry embedded Document and CreatedUser objects, which use PascalCase JSON keys, while the id
 * fields use snake_case. Timestamps are DateTimeOffset, so the offset is kept.
 */
using Newtonsoft.Json;
using System;

namespace DaltaNex.Model
{
    public class DocumentVersion
    {
        [JsonProperty("created_on")]
        public DateTimeOffset CreatedOn { get; set; }
        [JsonProperty("CreatedUser")]
        public User? CreatedUser { get; set; }
        [JsonProperty("created_user_id")]
        public string? CreatedUserId { get; set; }
        [JsonProperty("deleted_user_id")]
        public string? DeletedByUser { get; set; }
        [JsonProperty("Document")]
        public Document? Document { get; set; }
        [JsonProperty("document_id")]
        public string? DocumentId { get; set; }
        [JsonProperty("id")]
        public string? Id { get; set; }
        [JsonProperty("modified_user_id")]
        public string? ModifiedByUser { get; set; }
        [JsonProperty("modified_on")]
        public DateTimeOffset ModifiedOn { get; set; }
    }
}
