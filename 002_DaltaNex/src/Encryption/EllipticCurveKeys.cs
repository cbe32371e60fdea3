/*
 * Holds a hex key pair. CreateSecretKey reads PrivateKey as a base-16 integer.
 */
namespace DaltaNex.Encryption
{
    public class EllipticCurveKeys
    {
        public string PrivateKey { get; set; }
        public string PublicKey { get; set; }
    }
}
