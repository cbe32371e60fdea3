using DaltaNex.Config;
using DaltaNex.Model;

namespace DaltaNex.Encryption
{
    /// <summary>
    /// Holds the device key pair and derives the shared secret from it and the server's public key.
    /// </summary>
    public interface IEncryptionClient
    {
        /// <summary>
        /// The active configuration
        /// </summary>
        DeviceConfig Config { get; set; }

        /// <summary>
        ///     Generates the key pair and saves the clientPublicKey and clientPrivateKey in the <see cref="DeviceConfig"></see>
        /// </summary>
        void GenerateKeyPair(string? deviceId = null);

        /// <summary>
        ///     Generate and return the secret key based on the current <see cref="DeviceConfig"></see>' ClientKeys and passed in
        ///     apiPky
        /// </summary>
        /// <param name="apiPky">The API Public Key</param>
        /// <returns></returns>
        byte[] CreateSecretKey(string apiPky);

        /// <summary>
        ///     Generate and return the secret key based on the currentDevice <see cref="DeviceConfig"></see> and passed in
        ///     clientKeys
        /// </summary>
        /// <param name="clientKeys">The client keypair</param>
        /// <param name="apiPky">The API public key</param>
        /// <returns></returns>
        byte[] CreateSecretKey(EllipticCurveKeys clientKeys, string apiPky);

        /// <summary>
        /// Applies server-returned device details to Config.
        /// </summary>
        void UpdateConfig(Device device);
    }
}
