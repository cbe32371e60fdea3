/*
 * Thin Exception subclass. Its constructors only forward a message and an optional inner
 * exception.
 */
namespace DaltaNex.Exception
{
    public class DataStoreException : System.Exception
    {
        public DataStoreException(string message) : base(message)
        {
        }

        public DataStoreException(string message, System.Exception e) : base(message, e)
        {
        }
    }
}
