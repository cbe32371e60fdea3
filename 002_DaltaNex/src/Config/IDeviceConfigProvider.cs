/*
 * Defines how a device configuration is loaded, saved and deleted.
 */
using DaltaNex.Config.Utils;
using DaltaNex.Util.Json;
using NLog;

namespace DaltaNex.Config
{
    public interface IDeviceConfigProvider
    {
        DeviceConfig? Load();

        void Save(DeviceConfig? config);

        void Delete();
    }
}
