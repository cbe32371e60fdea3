/*
 * Subclass of Exception with no extra members. It is built from a message, alone or together with
 * an inner exception.
 */
namespace DaltaNex.Exception
{
    public class ConfigException : System.Exception
    {
        public ConfigException(string message) : base(message)
        {
        }

        public ConfigException(string message, System.Exception e) : base(message, e)
        {
        }
    }
}
