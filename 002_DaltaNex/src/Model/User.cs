/*
 * Models a user account read from JSON: contact details, the owning customer, role options,
 * feature flags and Graph access token data. It also supplies merge values for author and owner
 * placeholders. FullName prefers DisplayName and otherwise joins first and last names.
 * GetMergeFields uses FullName and picks EmailAlias over Email when the alias is set.
 * DriveDirectoryId, GraphRefreshToken and SubscriptionState are marked JsonIgnore, so they are
 * never read from or written to JSON.
 */
using Newtonsoft.Json;

namespace DaltaNex.Model
{
    public class User : IMergeModel
    {
        /// <summary>
        /// Address, Mobile and Phone use capitalized JSON keys, unlike the snake_case keys of the
        /// other fields.
        /// </summary>
        [JsonProperty("Address")]
        public string? Address { get; set; }

        /// <summary>
        /// Has the client enabled auto-filing of attachments?
        /// </summary>
        [JsonProperty("autofile_attachments")]
        public bool AutofileAttachments { get; set; }

        [JsonProperty("code")]
        public string? Code { get; set; }

        [JsonProperty("customer")]
        public Customer? Customer { get; set; }

        [JsonProperty("customer_id")]
        public string? CustomerId { get; set; }

        [JsonProperty("display_name", NullValueHandling = NullValueHandling.Ignore)]
        public string? DisplayName { get; set; }

        [JsonIgnore]
        public string? DriveDirectoryId { get; set; }

        [JsonProperty("email")]
        public string? Email { get; set; }

        [JsonProperty("email_alias")]
        public string? EmailAlias { get; set; }

        [JsonProperty("first_name")]
        public string? FirstName { get; set; }
        /// <summary>
        /// With no DisplayName, a null FirstName and LastName give a single space, and FirstName
        /// "Ann" alone gives "Ann ". It has no JSON attribute, so Newtonsoft writes it as
        /// "FullName" when serializing.
        /// </summary>
        public string? FullName
        {
            get
            {
                if (!string.IsNullOrEmpty(DisplayName))
                {
                    return DisplayName;
                }
                return FirstName + " " + LastName;
            }
        }

        [JsonProperty("msft_graph_access_token")]
        public string? GraphAccessToken { get; set; }

        /// <summary>
        /// This is not nullable, so a payload without the expiry leaves it at DateTime.MinValue.
        /// </summary>
        [JsonProperty("msft_graph_access_token_expiry")]
        public DateTime GraphAccessTokenExpiry { get; set; }

        [JsonIgnore]
        public string? GraphRefreshToken { get; set; }

        [JsonProperty("id")]
        public string? Id { get; set; }

        /// <summary>
        /// Has the admin enabled Cloud Mail on the Client Account?
        /// </summary>
        [JsonProperty("msft_mail_enable")]
        public bool IsGraphEmailEnabled { get; set; }

        /// <summary>
        /// Has the admin enabled Cloud Collaboration on the Client Account?
        /// </summary>
        [JsonProperty("msft_graph_enable")]
        public bool IsGraphEnabled { get; set; }

        [JsonProperty("last_name")]
        public string? LastName { get; set; }

        [JsonProperty("last_reference_number")]
        public string? LastReferenceNumber { get; set; }

        [JsonProperty("Mobile")]
        public string? Mobile { get; set; }

        [JsonProperty("options")]
        public UserRoleOption? Options { get; set; }

        [JsonProperty("msft_outlook_draft_folder_id")]
        public string? OutlookDraftFolderId { get; set; }
        [JsonProperty("password")]
        public string? Password { get; set; }

        [JsonProperty("Phone")]
        public string? Phone { get; set; }

        [JsonProperty("qualifications", NullValueHandling = NullValueHandling.Ignore)]
        public string? Qualifications { get; set; }

        [JsonProperty("role_name", NullValueHandling = NullValueHandling.Ignore)]
        public string? RoleName { get; set; }

        /// <summary>
        /// It has no JsonProperty, so Newtonsoft binds it by the name Settings, matching
        /// case-insensitively when reading.
        /// </summary>
        public Dictionary<string, object>? Settings { get; set; }

        [JsonIgnore]
        public string? SubscriptionState { get; set; }

        [JsonProperty("token")]
        public string? Token { get; set; }

        /// <summary>
        /// Includes only Id, LastName and FirstName, e.g. "Id: 7, LastName: Ng, FirstName: Li".
        /// </summary>
        public override string ToString()
        {
            return $"{nameof(Id)}: {Id}, {nameof(LastName)}: {LastName}, {nameof(FirstName)}: {FirstName}";
        }

        /// <summary>
        /// Returns fourteen pairs: the same seven values under Author* keys and again under Owner*
        /// keys. Null fields such as Phone or RoleName pass through as null values. The email entry
        /// uses EmailAlias unless it is null or empty.
        /// </summary>
        public List<KeyValuePair<string, string>> GetMergeFields()
        {
            return new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("AuthorName", FullName),
                new KeyValuePair<string, string>("AuthorEmail", string.IsNullOrEmpty(EmailAlias) ? Email : EmailAlias),
                new KeyValuePair<string, string>("AuthorPhone", Phone),
                new KeyValuePair<string, string>("AuthorMobile", Mobile),
                new KeyValuePair<string, string>("AuthorAddress", Address),
                new KeyValuePair<string, string>("AuthorRole", RoleName),
                new KeyValuePair<string, string>("AuthorQualifications", Qualifications),

                new KeyValuePair<string, string>("OwnerName", FullName),
                new KeyValuePair<string, string>("OwnerEmail", string.IsNullOrEmpty(EmailAlias) ? Email : EmailAlias),
                new KeyValuePair<string, string>("OwnerPhone", Phone),
                new KeyValuePair<string, string>("OwnerMobile", Mobile),
                new KeyValuePair<string, string>("OwnerAddress", Address),
                new KeyValuePair<string, string>("OwnerRole", RoleName),
                new KeyValuePair<string, string>("OwnerQualifications", Qualifications),
            };
        }
    }
}
