/*
 * Holds a device's identity, its EC key pair as hex, the server's public key and the shared secret
 * that EncryptionService derives and saves.
 */
using System;

namespace DaltaNex.Config
{
    public class DeviceConfig
    {
        public string? ApiDeviceId { get; set; }
        public byte[]? ApiPublic { get; set; }
        public byte[]? ApiSecret { get; set; }
        public DateTime GeneratedDate { get; set; }
        public string? Id { get; set; }
        public string? PrivateKey { get; set; }
        public string? PublicKey { get; set; }

        /// <summary>
        /// True only when the server device id and a non-empty secret are both present. The key
        /// fields are not checked.
        /// </summary>
        public bool IsValidConfig()
        {
            return !string.IsNullOrEmpty(this.ApiDeviceId) && this.ApiSecret != null && this.ApiSecret.Length != 0;
        }
    }
}
