/*
 * Always carries the fixed message shown and never has an inner exception.
 */
namespace DaltaNex.Exception
{
    public class MissingDeviceConfigException : System.Exception
    {
        public MissingDeviceConfigException() : base("No device configuration")
        {
        }
    }
}
