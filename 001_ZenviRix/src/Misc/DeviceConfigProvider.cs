/*
 * Implements IDeviceConfigProvider over the shared Options.CurrentOptions.Device slot. Save and
 * Delete both persist immediately through Options.Save, and Delete does it by storing a fresh
 * default DeviceConfig.
 */
using DaltaNex.Config;

namespace ZenviRix.Misc
{
    public class DeviceConfigProvider : IDeviceConfigProvider
    {
        public DeviceConfig Load()
        {
            return Options.CurrentOptions.Device;
        }

        public void Save(DeviceConfig config)
        {
            Options.CurrentOptions.Device = config;
            Options.Save();
        }

        public void Delete()
        {
            Options.CurrentOptions.Device = new DeviceConfig();
            Options.Save();
        }
    }
}
