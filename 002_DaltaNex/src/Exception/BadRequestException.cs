/*
 * Subclass of System.Exception with no extra members. It carries a message and, optionally, a
 * causing exception.
 */
namespace DaltaNex.Exception
{
    public class BadRequestException : System.Exception
    {
        public BadRequestException(string message) : base(message)
        {
        }

        public BadRequestException(string message, System.Exception e) : base(message, e)
        {
        }
    }
}
