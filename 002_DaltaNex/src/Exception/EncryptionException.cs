/*
 * Subclass that only forwards its message and an optional inner exception to System.Exception.
 */
namespace DaltaNex.Exception
{
    public class EncryptionException : System.Exception
    {
        public EncryptionException(string message) : base(message)
        {
        }

        public EncryptionException(string message, System.Exception e) : base(message, e)
        {
        }
    }
}
