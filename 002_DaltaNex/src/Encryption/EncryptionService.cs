/*
 * Holds the device's P-256 key pair, derives an ECDH shared secret with a server and signs
 * requests with HMAC-SHA256. The constructor loads the saved DeviceConfig through the provider,
 * then either rebuilds the keys from hex or makes a new pair. UpdateConfig then derives the secret
 * from the server's public key and saves the config. After that, ComputeSignature can run. Config
 * and the two key fields are shared, mutable state. GenerateKeyPair replaces Config outright, and
 * CleanUpConfig clears the keys. A freshly generated pair is written to disk only when
 * UpdateConfig saves.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DaltaNex.Config;
using DaltaNex.Model;
using NLog;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Math.EC;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;
using ECPoint = Org.BouncyCastle.Math.EC.ECPoint;

namespace DaltaNex.Encryption
{
    public class EncryptionService : IEncryptionClient
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private const string EcdhCurveName = "P-256"; 
        private readonly IDeviceConfigProvider _configProvider;
        private readonly ECDomainParameters _curveSpec;
        private ECPrivateKeyParameters? _privateKey;
        private ECPublicKeyParameters? _publicKey;

        public EncryptionService(IDeviceConfigProvider? configProvider = null)
        {
            X9ECParameters domainParameters = NistNamedCurves.GetByName(EcdhCurveName);
            // Key generation, point decoding and private-key rebuilding all share these domain
            // parameters.
            _curveSpec = new ECDomainParameters(domainParameters.Curve, domainParameters.G, domainParameters.N, domainParameters.H, domainParameters.GetSeed());
            Logger.Trace("Attempting to Read Encryption config");
            _configProvider = configProvider ?? new DefaultDeviceConfigProvider() ;
            // Load may return null. The checks below use Config?, so a null result falls through
            // to GenerateKeyPair, which replaces it.
            Config = _configProvider.Load();
            // Cases: with no Id, a new pair and a new Guid are made. With an Id but no
            // ApiDeviceId, a new pair and a new Guid are made. With both but a missing key, a new
            // pair keeps the Id. Otherwise the keys are rebuilt from hex.
            if (string.IsNullOrEmpty(Config?.Id))
            {
                GenerateKeyPair();
            }
            else
            {
                if (!string.IsNullOrEmpty(Config?.ApiDeviceId))
                {
                    if (string.IsNullOrEmpty(Config.PublicKey) || string.IsNullOrEmpty(Config.PrivateKey))
                    {
                        Logger.Debug("Unable to find key pair regenerating");
                        // GenerateKeyPair builds a fresh DeviceConfig, so the loaded ApiDeviceId,
                        // ApiPublic and ApiSecret are dropped from memory here.
                        GenerateKeyPair(Config.Id);
                    }
                    else
                    {
                        Logger.Trace("Attempting to Read Keys");
                        // PublicKey is the hex of an encoded point. PrivateKey is read back as a
                        // base-16 integer, which matches how GenerateKeyPair writes it.
                        ECPoint q = _curveSpec.Curve.DecodePoint(Hex.Decode(Config.PublicKey));
                        _publicKey = new ECPublicKeyParameters(q, _curveSpec);
                        _privateKey = new ECPrivateKeyParameters(new BigInteger(Config.PrivateKey, 16), _curveSpec);
                    }
                }
                else
                {
                    GenerateKeyPair();
                }
            }
        }

        public string ApiDeviceId => Config.ApiDeviceId;
        public string DeviceId => Config.Id;
        /// <summary>
        /// Compressed encoding gives 33 bytes, so 66 hex characters.
        /// </summary>
        public string DevicePublicKey => Hex.ToHexString(_publicKey.Q.GetEncoded(true));

        public bool IsConfigured => !string.IsNullOrEmpty(Config.ApiDeviceId) && Config.ApiSecret != null &&
                                    Config.ApiSecret.Length != 0;

        public DeviceConfig Config { get; set; }


        public void GenerateKeyPair(string? deviceId = null)
        {
            Config = new DeviceConfig();
            ECKeyPairGenerator gen = new ECKeyPairGenerator();
            // A null or empty deviceId gets a new Guid.
            Config.Id = string.IsNullOrEmpty(deviceId) ? Guid.NewGuid().ToString() : deviceId;
            ECKeyGenerationParameters keyGenParams = new ECKeyGenerationParameters(_curveSpec, new SecureRandom());
            gen.Init(keyGenParams);
            AsymmetricCipherKeyPair keyPair = gen.GenerateKeyPair();
            _publicKey = (ECPublicKeyParameters) keyPair.Public;
            _privateKey = (ECPrivateKeyParameters) keyPair.Private;
            Config.PublicKey = Hex.ToHexString(_publicKey.Q.GetEncoded(true));
            // D.ToByteArray uses two's complement, so when the high bit is set a leading zero byte
            // is added (66 hex characters, not 64). Parsing it back as base 16 gives the same
            // value.
            Config.PrivateKey = Hex.ToHexString(_privateKey.D.ToByteArray());
            Logger.Trace("Generated new Keys for {id}", Config.Id);
            // This is local time, and Config is not saved here.
            Config.GeneratedDate = System.DateTime.Now;
        }

        /// <summary>
        /// Runs ECDH with the current private key and stores the server key and the secret in
        /// Config, without saving. It needs a private key to be set.
        /// </summary>
        public byte[] CreateSecretKey(string apiPky)
        {
            IBasicAgreement agree = AgreementUtilities.GetBasicAgreement("ECDH");
            agree.Init(_privateKey);
            ECPublicKeyParameters apiPubKey = new ECPublicKeyParameters(
                _curveSpec.Curve.DecodePoint(Hex.Decode(apiPky)),
                _curveSpec);
            Config.ApiPublic = Hex.Decode(apiPky);
            byte[] agreement = agree.CalculateAgreement(apiPubKey).ToByteArray();
            // BigInteger.ToByteArray can return 33 bytes with a sign byte, and only the last 32
            // are kept. A shorter result, say 31 bytes when the top byte is zero, is kept as is
            // and not padded.
            Config.ApiSecret = agreement.Length > 32 ? agreement.Skip(agreement.Length - 32).ToArray() : agreement;
           return Config.ApiSecret;
        }
        
        public byte[] CreateSecretKey(EllipticCurveKeys clientKeys,string apiPky)
        {
            // Replaces the private key for every later call. Config.PrivateKey and the public key
            // stay as they were.
            _privateKey = new ECPrivateKeyParameters(new BigInteger(clientKeys.PrivateKey, 16), _curveSpec);
            return CreateSecretKey(apiPky);
        }

        public void UpdateConfig(Device device)
        {
            // This is set before the try block, so it stays in Config even if deriving the secret
            // fails.
            Config.ApiDeviceId = device.DeviceId;
            try
            {
                Logger.Trace("Creating SK for {deviceId} with APIPKy {apiPky}",device.DeviceId, device.ServerPublicKey);
                
                IBasicAgreement agree = AgreementUtilities.GetBasicAgreement("ECDH");
                agree.Init(_privateKey);
                ECPublicKeyParameters apiPubKey = new ECPublicKeyParameters(
                    _curveSpec.Curve.DecodePoint(Hex.Decode(device.ServerPublicKey)),
                    _curveSpec);
                Config.ApiPublic = Hex.Decode(device.ServerPublicKey);
                byte[] agreement = agree.CalculateAgreement(apiPubKey).ToByteArray();
                Config.ApiSecret = agreement.Length > 32 ? agreement.Skip(agreement.Length - 32).ToArray() : agreement;
                Logger.Trace("Created SK for {device_id}", device.DeviceId);
                // Writes the secret, as hex, back onto the caller's Device.
                device.SharedSecret = Hex.ToHexString(Config.ApiSecret);
                // Saving only after the secret exists means the file holds the keys and the secret
                // together.
                _configProvider.Save(Config);
            }
            catch (System.Exception e)
            {
                Logger.Error(e, "Unable to create keys");
                // The original error goes only to the log; the new exception carries a fixed
                // message.
                throw new System.Exception("Unable to Create Keys for Comms");
            }
        }

        private static byte[] CreateRandomByteArray(int len)
        {
            byte[] iv = new byte[len];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(iv);
                return iv;
            }
        }

        public void CleanUpConfig()
        {
            // After this, DevicePublicKey and the ECDH methods have no key to use until
            // GenerateKeyPair runs again.
            _configProvider.Delete();
            Config = new DeviceConfig();
            _publicKey = null;
            _privateKey = null;
        }

        /// <summary>
        /// Computes HMAC-SHA256 over salt, then the 8-byte Unix time in machine byte order, then
        /// the path, then the body. It returns the Base64 of the JSON {signedTime, salt, hmac},
        /// with salt and hmac as hex. The server must rebuild the same bytes to check it.
        /// </summary>
        public string ComputeSignature(string endpoint, string serializeObject,byte[]? salt = null)
        {
            if (Config?.ApiSecret == null || Config?.ApiSecret.Length == 0)
            {
                throw new ArgumentException("API Secret is NULL or invalid", "ApiSecret");
            }

            HMAC hmac = new HMACSHA256(Config.ApiSecret);
            List<byte> data = new List<byte>();
            if (salt == null)
            {
                // When no salt is given, 32 random bytes are used. A salt passed in is used at
                // whatever length it has.
                salt = CreateRandomByteArray(32);
            }
            long signedTime = DateTimeOffset.Now.ToUnixTimeSeconds();
            data.AddRange(salt);
            data.AddRange(BitConverter.GetBytes(signedTime));
            // A leading slash is added if missing, so "devices" is signed as "/devices".
            data.AddRange(Encoding.UTF8.GetBytes(endpoint.StartsWith('/') ? endpoint : "/" + endpoint));
            // ASCII encoding turns each non-ASCII character in the body into '?'.
            data.AddRange(Encoding.ASCII.GetBytes(serializeObject));
            byte[] digest = hmac.ComputeHash(data.ToArray());
            
            dynamic challenge = new ExpandoObject();
            challenge.signedTime = signedTime;
            challenge.salt = Hex.ToHexString(salt);
            challenge.hmac = Hex.ToHexString(digest);
            return Base64.ToBase64String(Encoding.ASCII.GetBytes((Newtonsoft.Json.JsonConvert.SerializeObject(challenge))));
        }
    }
}
