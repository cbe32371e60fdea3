/*
 * Stores one DeviceConfig as JSON in a single file. The file's path is built once, from the user's
 * application-data folder and two app settings. Load gives back the deserialized config, or a new
 * empty one when the file is missing or blank. Save overwrites the file and leaves out null
 * properties. Delete removes the file. All three methods use the same path.
 */
using System.IO;
using Newtonsoft.Json;
using NLog;

namespace DaltaNex.Config
{
    public class DefaultDeviceConfigProvider : IDeviceConfigProvider
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly string _configPath;

        public DefaultDeviceConfigProvider()
        {
            // If either app setting is missing, Path.Combine gets a null argument and throws, so
            // the provider cannot be built.
            _configPath = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                System.Configuration.ConfigurationManager.AppSettings["ConfigFolder"],
                System.Configuration.ConfigurationManager.AppSettings["DeviceFile"]
            );
        }

        public DeviceConfig? Load()
        {
            if (System.IO.File.Exists(_configPath))
            {
                Logger.Trace("Found Encryption config");
                string data = System.IO.File.ReadAllText(_configPath);

                if (!string.IsNullOrEmpty(data))
                {
                    Logger.Trace("Loaded Config");

                    // JSON text of "null" deserializes to null, which is why the return type is
                    // nullable.
                    return JsonConvert.DeserializeObject<DeviceConfig>(data);
                }
            }

            return new DeviceConfig();
        }

        public void Save(DeviceConfig config)
        {
            JsonSerializer serializer = new JsonSerializer();

            // Properties that were never set, such as ApiSecret before pairing, are left out of
            // the file and come back as null on Load.
            serializer.NullValueHandling = NullValueHandling.Ignore;
            using (StreamWriter sw = new StreamWriter(_configPath))
            {
                using (JsonWriter writer = new JsonTextWriter(sw))
                {
                    serializer.Serialize(writer, config);
                }
            }
        }

        public void Delete()
        {
            // File.Delete does not treat a missing file as an error.
            System.IO.File.Delete(_configPath);
            Logger.Trace("Encryption Config has been deleted");
        }
    }
}
