/*
 * Static helpers for hex conversion, random bytes, and the framing and key derivation of payloads.
 * CreateTransmitionBytes lays out salt, then IV, then data. DecodeTransmitionString reverses that
 * layout, taking the salt and IV to be 16 bytes each. CreateKey makes a 32-byte key from a salt
 * and a secret by hashing their uppercase hex text.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.Encoders;

namespace DaltaNex.Encryption.Utils
{
    public static class EncryptionUtils
    {
        public static string ByteArrayToHexString(byte[] ba)
        {
            return Hex.ToHexString(ba);
        }

        public static byte[] HexStringToByteArray(string data)
        {
            return Hex.Decode(data);
        }

        /// <summary>
        /// Drops trailing zero bytes: [1,2,0,0] becomes [1,2]. For an empty or all-zero array,
        /// FindLastIndex returns -1, so the array is resized to length 0.
        /// </summary>
        private static byte[] RemovePadding(byte[] array)
        {
            Predicate<byte> isntByteZero = b => b != 0;
            int newLen = Array.FindLastIndex(array, isntByteZero);
            Array.Resize(ref array, newLen + 1);
            return array;
        }
        
        public static string ConvertStringToHex(string asciiString)
        {
            // This encodes with Encoding.Default, while ConvertHexToString decodes as UTF-8. A
            // round trip matches only where the two agree, as for plain ASCII.
            return Hex.ToHexString(Encoding.Default.GetBytes(asciiString));
        }
        
        public static string ConvertHexToString(string hexValue)
        {
            return Encoding.UTF8.GetString(Hex.Decode(hexValue));
        }

        public static byte[] CreateRandomByteArray(int len)
        {
            byte[] iv = new byte[len];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(iv);
            }

            return iv;
        }

        public static string CreateTransmitionString(byte[] iv, byte[] salt, byte[] data)
        {
            return ByteArrayToHexString(CreateTransmitionBytes(iv, salt, data));
        }

        /// <summary>
        /// The order is salt, IV, data, which is not the parameter order. Lengths are not checked
        /// here, so the decoder's fixed 16-byte sizes must match.
        /// </summary>
        public static byte[] CreateTransmitionBytes(byte[] iv, byte[] salt, byte[] data)
        {
            List<byte> transPayload = new List<byte>();
            transPayload.AddRange(salt);
            transPayload.AddRange(iv);
            transPayload.AddRange(data);
            return transPayload.ToArray();
        }
        
        /// <summary>
        /// A 48-byte input splits into a 16-byte salt, a 16-byte IV and 16 bytes of data. An input
        /// shorter than 32 bytes gives a negative length, and allocating the array throws.
        /// </summary>
        public static void DecodeTransmitionString(byte[] transmitedData, out byte[] iv, out byte[] salt, out byte[]data)
        {
            List<byte> tranData = new List<byte>(transmitedData);
            int dataLength = tranData.Count - 32;
            salt = new byte[16];
            iv = new byte[16];
            data = new byte[dataLength];
            tranData.CopyTo(0,salt,0, 16);
            tranData.CopyTo(16,iv,0, 16);
            tranData.CopyTo(32,data,0, dataLength);
        }
        
        /// <summary>
        /// Hashes the ASCII bytes of the uppercase hex of salt followed by secret, not the raw
        /// bytes. For salt {0xAB} and secret {0x01}, the text hashed is "AB01".
        /// </summary>
        public static byte[] CreateKey(byte[] salt, byte[] secret)
        {
            using SHA256 sha256 = SHA256.Create();
            List<byte> saltAndSecret = new List<byte>();
            saltAndSecret.AddRange(salt);
            saltAndSecret.AddRange(secret);
            ASCIIEncoding asc = new ASCIIEncoding();
            return sha256.ComputeHash(asc.GetBytes(Hex.ToHexString(saltAndSecret.ToArray()).ToUpper()));
        }
    }
}
