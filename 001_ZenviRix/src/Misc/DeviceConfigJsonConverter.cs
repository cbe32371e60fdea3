/*
 * Stores a whole DeviceConfig as one JSON string. The config is serialized to JSON, encrypted with
 * DPAPI for the current user and Base64-encoded, and Read runs that chain backwards. Unlike
 * DPAPIJsonConverter, Read logs and rethrows, so a bad value fails the whole deserialization.
 * Write only logs.
 */
using DaltaNex.Config;
using NLog;
using System;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenviRix.Misc
{
    public class DeviceConfigJsonConverter : JsonConverter<DeviceConfig>
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public override DeviceConfig Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            try
            {
                string? encryptedDevice = reader.GetString();

                if (encryptedDevice is null)
                {
                    throw new Exception("Error getting encrypted string");
                }

                var json = Unprotect(encryptedDevice);

                // The inner payload is parsed without the caller's options, so converters or
                // naming policies set on the outer serializer do not apply to DeviceConfig's own
                // fields.
                return JsonSerializer.Deserialize<DeviceConfig>(json)!;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error deserializing device config");

                // A bare throw keeps the original stack trace, so the caller sees the same
                // exception after it has been logged.
                throw;
            }
        }

        public override void Write(Utf8JsonWriter writer, DeviceConfig value, JsonSerializerOptions options)
        {
            try
            {
                // Serializing with default options matches the default-options Deserialize in
                // Read, which keeps the round trip symmetric.
                writer.WriteStringValue(Protect(JsonSerializer.Serialize(value)));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error writing device config");
            }
        }

        public static string Unprotect(string encryptedString)
        {
            // Same scheme as DPAPIJsonConverter.Unprotect: ciphertext from another Windows user or
            // malformed Base64 throws.
            return Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(System.Convert.FromBase64String(encryptedString), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
        }

        public static string Protect(string stringToEncrypt)
        {
            return System.Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(Encoding.UTF8.GetBytes(stringToEncrypt), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
        }
    }
}
