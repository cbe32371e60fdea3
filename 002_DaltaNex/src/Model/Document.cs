/*
 * Models a stored document as read from and written to JSON, with defaults for new documents. It
 * also produces merge values, builds download file names and moves CreatedOn into a country's
 * local time. GetFileName calls GetFileExtension. That method uses the extension of
 * OriginalFileName when there is one; otherwise it parses Type into DocumentType and asks
 * DocumentTypeMethods.GetExtension. The DocumentType property goes through the same
 * hyphen-stripping parse, so a null or unknown Type makes both of them throw.
 */
using DaltaNex.Model.Util;
using DaltaNex.Util;
using Microsoft.Graph;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using NLog;
using System.Text.RegularExpressions;

namespace DaltaNex.Model
{
    /// <summary>
    /// Null-valued properties are left out when this object is serialized.
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class Document : IMergeModel
    {
        [JsonProperty("name")]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Every new document starts as NotStarted and StatusAutoFiled, with empty Entities,
        /// MetaData and Details, and CreatedOn set to local construction time. Deserialization runs
        /// this constructor first, then overwrites whichever fields the payload supplies.
        /// </summary>
        public Document()
        {
            Status = DocumentStatus.NotStarted;
            DocumentState = Model.Util.DocumentState.StatusAutoFiled;
            Entities = new List<Entity>();
            MetaData = new Dictionary<string, object>();
            CreatedOn = DateTime.Now;
            Details = "";
        }


        [JsonProperty("cabinet_id")]
        public long? CabinetId { get; set; }
        [JsonIgnore]
        public string? CabinetName { get; set; }
        /// <summary>
        /// Set if the document is checked out by the User (or their organisation if Client Portal)
        /// </summary>
        [JsonProperty("checked_out_state")]
        public DocumentCheckedOutState? CheckedOutState { get; set; }
        [JsonProperty("created_user_id")]
        public long? CreatedBy { get; set; }
        [JsonProperty("created_on")]
        public DateTime CreatedOn { get; set; }
        [JsonProperty("customer_id")]
        public string? CustomerId { get; set; }
        [JsonProperty("delivery_status", NullValueHandling = NullValueHandling.Ignore)]
        public DocumentDeliveryState? DeliveryStatus { get; set; }
        [JsonProperty("details")]
        public string? Details { get; set; }
        [JsonProperty("state")]
        public DocumentState? DocumentState { get; set; }
        /// <summary>
        /// Recomputed on every read through GetDocumentType, so it throws when Type is null or
        /// names no DocumentType member. It is excluded from JSON, so serializing never evaluates
        /// it.
        /// </summary>
        [JsonIgnore]
        public DocumentType DocumentType
        {
            get
            {
                return GetDocumentType();
            }
        }
        [JsonProperty("entities")]
        public List<Entity>? Entities { get; set; }
        [JsonProperty("entity_id")]
        public long? EntityId { get; set; }
        [JsonProperty("external_id")]
        public string? ExternalId { get; set; }
        /// <summary>
        /// The Ixratro Core Document ID
        /// </summary>
        [JsonProperty("id")]
        public string? Id { get; set; }
        [JsonProperty("immutable_id")]
        public string? ImmutableId { get; set; }
        [JsonProperty("job_id", NullValueHandling = NullValueHandling.Ignore)]
        public string? JobId { get; set; }
        [JsonProperty("last_saved_user_id")]
        public long? LastSavedBy { get; set; }
        [JsonProperty("last_saved_on")]
        public DateTime? LastSavedOn { get; set; }
        [JsonIgnore]
        public string? LocalFilePath { get; set; }
        [JsonProperty("meta_data")]
        public Dictionary<string, object>? MetaData { get; set; }

        [JsonProperty("original_filename")]
        public string? OriginalFileName { get; set; }
        [JsonProperty("user_id")]
        public long? OwnerId { get; set; }
        [JsonProperty("reference_number")]
        public string? ReferenceNumber { get; set; }
        [JsonProperty("send_method")]
        public string? SendMethod { get; set; }
        [JsonProperty("source")]
        [JsonConverter(typeof(StringEnumConverter))]
        public Enums.DocumentSource Source { get; set; }
        [JsonProperty("stationary_id")]
        public string? StationaryId { get; set; }
        [JsonProperty("status")]
        public DocumentStatus Status { get; set; }
        [JsonProperty("template_id")]
        public string? TemplateId { get; set; }
        [JsonProperty("thread_id")]
        public string? ThreadId { get; set; }
        [JsonProperty("thread_master")]
        public bool ThreadMaster { get; set; }
        [JsonProperty("document_type")]
        public string? Type { get; set; }
        [JsonProperty("ignore_result")]
        public bool UseMetatronUpsertResult { get; set; }
        [JsonProperty("version_id")]
        public string? VersionId { get; set; }

        /// <summary>
        /// Supplies placeholder values for merging: current file name, reference number (null
        /// passes through) and CreatedOn formatted with DateTimeUtils.DefaultHumanFormat.
        /// </summary>
        public List<KeyValuePair<string, string>> GetMergeFields()
        {
            var mergeString = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("CurrentFileName", Name),
                new KeyValuePair<string, string>("ReferenceNumber", ReferenceNumber),
                new KeyValuePair<string, string>("CreatedDate", CreatedOn.ToString(DateTimeUtils.DefaultHumanFormat)),
            };
            return mergeString;
        }

        /// <summary>
        /// Takes the text from the last dot of OriginalFileName, lowercased and including the dot;
        /// for example, "Report.Final.PDF" gives ".pdf". A name with no dot, or with its only dot
        /// at position 0, gives nothing, and the type-based fallback below is used instead.
        /// </summary>
        public string GetFileExtension()
        {
            var extension = string.Empty;
            if (!string.IsNullOrEmpty(OriginalFileName))
            {
                var idx = OriginalFileName?.LastIndexOf('.') ?? 0;
                if (idx > 0 && OriginalFileName.Length > idx)
                {
                    extension = OriginalFileName?[idx..].ToLower();
                }
            }
            if (!string.IsNullOrEmpty(extension))
            {
                return extension;
            }
            // "Letter-Legacy" becomes "LetterLegacy" to match the enum member. GetExtension
            // returns null for types it does not list, so this can return null.
            var docTypeStr = Type.Replace("-", "");
            return ((DocumentType)Enum.Parse(typeof(DocumentType), docTypeStr)).GetExtension();
        }
        /// <summary>
        /// Builds the name from the cleaned Name, then an optional reference, activity count and
        /// version, then the extension. The result is capped at 255 characters. Example: Name "Q1
        /// Report", ReferenceNumber "42", activityCount 2, VersionId "v3", OriginalFileName
        /// "a.docx" gives "Q1 Report (ZENMEREX-42)_2_v3.docx".
        /// </summary>
        public string GetFileName(bool includeReference = false, bool appendVersion = false, int? activityCount = null)
        {
            var invalidFilenameChars = new string(Path.GetInvalidFileNameChars()) + @"&#%";
            // A character class of the platform's invalid filename characters plus &, #, %, CR, LF
            // and tab. Each match is deleted, not replaced.
            var rg = new Regex(@"[" + "\\r\\n\\t" + Regex.Escape(invalidFilenameChars) + "]");
            var filename = rg.Replace(Name, string.Empty);
            var postfix = string.Empty;
            if (includeReference)
            {
                // ReferenceNumber = "123" gives the postfix " (ZENMEREX-123)".
                postfix = $" (ZENMEREX-{ReferenceNumber})";
            }

            // Only positive counts are appended; null or 0 adds nothing.
            if (activityCount != null && activityCount > 0)
            {
                postfix = postfix + $"_{activityCount}";
            }

            if (appendVersion)
            {
                postfix = $"{postfix}_{VersionId}";
            }
            filename = filename.TrimStart();

            var extension = GetFileExtension();

            // Only the name part is shortened, so postfix and extension survive. Example: a
            // 250-character name, 10-character postfix and 5-character extension total 265, so the
            // name is cut to 240.
            if (filename.Length + postfix.Length + extension.Length > 255)
            {
                filename = filename[..(255 - postfix.Length - extension.Length)];
            }
            return filename + postfix + extension;
        }

        /// <summary>
        /// Hyphens are removed so stored values like "Spreadsheet-Legacy" match SpreadsheetLegacy.
        /// Enum.Parse here is case-sensitive and throws ArgumentException for names outside
        /// DocumentType.
        /// </summary>
        private DocumentType GetDocumentType()
        {
            var docTypeStr = Type.Replace("-", "");
            return (DocumentType)Enum.Parse(typeof(DocumentType), docTypeStr);
        }

        /// <summary>
        /// Converts CreatedOn through DateTimeUtils.LocaliseDateTime and returns true. If a
        /// TimeZoneNotFoundException occurs, it logs at debug level, keeps the earlier value and
        /// returns false. Any other exception propagates to the caller.
        /// </summary>
        public bool LocaliseCreatedOn(string countryCode, Logger logger)
        {
            var tmpCreatedOn = CreatedOn;
            try
            {
                CreatedOn = DateTimeUtils.LocaliseDateTime(CreatedOn, countryCode);
                return true;
            }
            catch (TimeZoneNotFoundException ex)
            {
                logger.Debug(ex, "Failed to localise CreatedOn");
            }
            CreatedOn = tmpCreatedOn;
            return false;
        }
    }
}
