/*
 * Maps a customer JSON record with snake_case keys onto properties. Most properties are nullable
 * strings, so a field missing from the JSON stays null.
 */
using Newtonsoft.Json;

namespace DaltaNex.Model
{
    public class Customer
    {
        [JsonProperty("address_1")]
        public string? Address_1 { get; set; }
        [JsonProperty("address_2")]
        public string? Address_2 { get; set; }
        [JsonProperty("city")]
        public string? City { get; set; }
        [JsonProperty("country_code")]
        public string? CountryCode { get; set; }
        /// <summary>
        /// This is not nullable, so a record without created_on leaves it at DateTime.MinValue.
        /// Trial_end_date, by contrast, stays null when absent.
        /// </summary>
        [JsonProperty("created_on")]
        public DateTime CreatedOn { get; set; }
        /// <summary>
        /// Free-form key/value details whose values keep whatever runtime type the JSON
        /// deserializer gives each entry.
        /// </summary>
        [JsonProperty("details")]
        public Dictionary<string, object>? Details { get; set; }
        [JsonProperty("email")]
        public string? Email { get; set; }
        [JsonProperty("fax")]
        public string? Fax { get; set; }
        [JsonProperty("id")]
        public string? Id { get; set; }
        [JsonProperty("legal_name")]
        public string? Legal_name { get; set; }
        [JsonProperty("name")]
        public string? Name { get; set; }
        [JsonProperty("phone")]
        public string? Phone { get; set; }
        [JsonProperty("postcode")]
        public string? Postcode { get; set; }
        [JsonProperty("signature_template")]
        public string? SignatureTemplate { get; set; }
        [JsonProperty("state")]
        public string? State { get; set; }
        [JsonProperty("subscription_state")]
        public string? Subscription_state { get; set; }
        [JsonProperty("trial_end_date")]
        public DateTime? Trial_end_date { get; set; }
    }
}
