/*
 * Exception subclass that adds no state. One constructor takes a message; the other also takes an
 * inner exception for the base class.
 */
namespace DaltaNex.Exception
{
    public class ApiException : System.Exception
    {
        public ApiException(string message) : base(message)
        {
        }

        public ApiException(string message, System.Exception e) : base(message, e)
        {
        }
    }
}
