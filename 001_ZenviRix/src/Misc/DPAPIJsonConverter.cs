/*
 * Stores a string in JSON as the Base64 form of Windows DPAPI ciphertext, bound to the current
 * user, and reverses that on read. Read turns every failure, including a null token, into a logged
 * error and an empty string. Write logs its failures and writes no value.
 */
using NLog;
using System;
using static System.Convert;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenviRix.Misc
{
    public class DPAPIJsonConverter : JsonConverter<string>
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public override string Read(ref Utf8JsonReader reader, Type typeToConvert,
          JsonSerializerOptions options)
        {
            try
            {
                var encryptedString = reader.GetString();

                if (encryptedString is null)
                {
                    // A null token is reported through the same catch block as a decryption
                    // failure.
                    throw new Exception("Error getting encrypted string");
                }

                return Unprotect(encryptedString);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error deserializing proxy password");

                // Returning empty instead of throwing lets the rest of the object deserialize when
                // this value can't be decrypted, such as data protected under another Windows
                // user.
                return string.Empty;
            }
        }

        public override void Write(Utf8JsonWriter writer, string value,
          JsonSerializerOptions options)
        {
            try
            {
                writer.WriteStringValue(Protect(value));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error writing protected password, writing plain text...");
            }
        }

        public static string Unprotect(string encryptedString)
        {
            // Undoes Protect in three steps: Base64-decode, DPAPI-unprotect with no extra entropy,
            // then UTF-8 decode. Malformed Base64 or foreign ciphertext throws here, which Read
            // catches.
            return Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(encryptedString), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
        }

        public static string Protect(string stringToEncrypt)
        {
            // UTF-8 encode, then DPAPI-protect for the current user with no extra entropy, then
            // Base64-encode, so the result fits in a JSON string.
            return ToBase64String(System.Security.Cryptography.ProtectedData.Protect(Encoding.UTF8.GetBytes(stringToEncrypt), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
        }
    }
}
