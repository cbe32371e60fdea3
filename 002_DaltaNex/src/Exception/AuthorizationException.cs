/*
 * Adds no state or logic. Both constructors pass the message, and the cause if given, straight to
 * System.Exception.
 */
namespace DaltaNex.Exception
{
    public class AuthorizationException : System.Exception
    {
        public AuthorizationException(string message) : base(message)
        {
        }

        public AuthorizationException(string message, System.Exception e) : base(message, e)
        {
        }
    }
}
