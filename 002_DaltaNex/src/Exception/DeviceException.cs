/*
 * Declared internal, so only code in this assembly can throw or catch it by type. It passes its
 * message and any inner exception to the base.
 */
namespace DaltaNex.Exception
{
    internal class DeviceException : System.Exception
    {
        public DeviceException(string message) : base(message)
        {
        }

        public DeviceException(string message, System.Exception e) : base(message, e)
        {
        }
    }
}
