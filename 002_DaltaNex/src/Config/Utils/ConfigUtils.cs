/*
 * Manages the application's configuration folder under the user's roaming application data, plus
 * cache and temp subfolders whose names come from app settings. LoadUserConfig reads the user
 * config JSON, builds a new one per environment through CreateUserConfig when needed, and rewrites
 * it through SaveUserConfig. CreateUserConfig fills environment properties from the matching
 * lowercase config section and then refreshes the HTTP endpoint. CleanConfig removes the user and
 * device files and resets the cache folder. IsFileLocked checks whether a file can be opened for
 * exclusive reading.
 */
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using DaltaNex.Exception;
using DaltaNex.Http;
using DaltaNex.Util.Json;
using Newtonsoft.Json;
using NLog;

namespace DaltaNex.Config.Utils
{
    public enum ConfigurationEnvironment
    {
        Production,
        Sandbox,
        Development
    }

    public static class ConfigUtils
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Computed once, when the class is first used, so later changes to the ConfigFolder
        /// setting are not picked up.
        /// </summary>
        public static readonly string ConfigPath = Path.Combine( System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            ConfigurationManager.AppSettings["ConfigFolder"]);
        public static readonly string CachePath = Path.Combine(ConfigPath, ConfigurationManager.AppSettings["CacheFolder"]);

        /// <summary>
        /// Unlike GetTempPath, this throws when the config folder is missing; otherwise it creates
        /// the cache folder if needed.
        /// </summary>
        public static string GetDefaultCachePath()
        {
            if (!Directory.Exists(ConfigPath))
                throw new ConfigException("Config folder doesn't exist");

            Util.IO.FileUtils.CreateDirectory(CachePath);
            return CachePath;
        }

        public static string GetTempPath()
        {
            // Logs and returns null when the config folder is missing, so callers must handle
            // null.
            if (Directory.Exists(ConfigPath))
            {
                string tempFolder = Path.Combine(ConfigPath, System.Configuration.ConfigurationManager.AppSettings["TempFolderName"]);
                DaltaNex.Util.IO.FileUtils.CreateDirectory(tempFolder);

                return tempFolder;
            }

            Logger.Error("Config folder doesn't exist");

            return null;
        }

        public static bool IsFileLocked(FileInfo file)
        {
            FileStream stream = null;

            try
            {
                // FileShare.None makes the open fail if any other handle is open. A missing file
                // also raises an IOException, so it counts as locked too, while other exception
                // types propagate.
                stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None);
            }
            catch (IOException)
            {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                //or does not exist (has already been processed)
                return true;
            }
            finally
            {
                stream?.Close();
            }

            //file is not locked
            return false;
        }

        /// <summary>
        /// Loads the user's UserConfig
        /// </summary>
        /// <returns></returns>
        public static UserConfig LoadUserConfig()
        {
            UserConfig? userConfig = null;

            try
            {
                if (!Directory.Exists(ConfigPath))
                {
                    Directory.CreateDirectory(ConfigPath);

                }
                // When the file is missing, CreateUserConfig writes a fresh one, and the read
                // below then loads it.
                if (!File.Exists(Path.Combine(ConfigPath, System.Configuration.ConfigurationManager.AppSettings["UserConfigFile"])))
                {
                    ConfigurationEnvironment env = ConfigurationEnvironment.Production;

                    //App setting used as environment override for development
                    if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["environment"]))
                    {
                        // A value such as "sandbox" parses case-insensitively to Sandbox; an
                        // unparseable value leaves env as default(ConfigurationEnvironment), which
                        // is Production.
                        System.Enum.TryParse(System.Configuration.ConfigurationManager.AppSettings["environment"],
                            true, out env);
                    }

                    userConfig = CreateUserConfig(env);

                }

                // A file that deserializes to null is replaced by a Production config.
                userConfig = JsonConvertUtil.JsonToModel<UserConfig>(File.ReadAllText(Path.Combine(ConfigPath,
                    System.Configuration.ConfigurationManager.AppSettings["UserConfigFile"]))) ?? CreateUserConfig(ConfigurationEnvironment.Production);

                // A config whose authenticated environment differs from its selected one is
                // rebuilt for the selected environment, dropping its other stored values.
                if (userConfig.AuthedEnvironment != userConfig.Environment)
                {
                    userConfig = CreateUserConfig(userConfig.Environment);
                }

                // Saved even when unchanged, so the file is rewritten as indented JSON without
                // null values.
                SaveUserConfig(userConfig);

                return userConfig;
            }
            catch (System.Exception e)
            {
                Logger.Error(e,"Unable to read config");

                // May be null if the failure happened before any config was assigned.
                return userConfig;
            }
        }

        /// <summary>
        /// Creates the user's UserConfig
        /// </summary>
        /// <param name="environment">
        /// Environment to configure UserConfig for
        /// </param>
        /// <returns></returns>
        private static UserConfig CreateUserConfig(ConfigurationEnvironment environment)
        {
            UserConfig userConfig = new UserConfig();
            // Reads the section named by the lowercased environment (for example, Development
            // reads "development") and copies each key and value into a dictionary. If the section
            // is missing or is not a name-value collection, EnvironmentProperties stays null.
            userConfig.EnvironmentProperties = ((System.Configuration.ConfigurationManager.GetSection(environment.ToString().ToLower())) as System.Collections.Specialized.NameValueCollection)
                ?.AllKeys.ToDictionary(t => t, t => ((System.Configuration.ConfigurationManager.GetSection(environment.ToString().ToLower())) as System.Collections.Specialized.NameValueCollection)?[t]);
            userConfig.Environment = environment;
            userConfig.AuthedEnvironment = environment;
            
            SaveUserConfig(userConfig);
            // Runs only after the new config has been written to disk.
            MetatronClient.Instance.UpdateHttpEndpoint();

            return userConfig;
        }

        /// <summary>
        /// Saves the user's UserConfig to the file system
        /// </summary>
        /// <param name="userConfig"></param>
        public static void SaveUserConfig(UserConfig userConfig)
        {
            try
            {
                JsonSerializer serializer = new JsonSerializer
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    Formatting = Formatting.Indented
                };

                string path = Path.Combine(ConfigPath, System.Configuration.ConfigurationManager.AppSettings["UserConfigFile"]);

                // Deleting first, which does nothing when the file is absent, means the file is
                // fully rewritten; any failure is logged and not rethrown.
                System.IO.File.Delete(path);
                using System.IO.StreamWriter streamWriter = new StreamWriter(path, false);
                using JsonWriter jsonWriter = new JsonTextWriter(streamWriter);
                serializer.Serialize(jsonWriter, userConfig);
            }
            catch (System.Exception e)
            {
                Logger.Error(e,"Unable to save config to disk");
            }
        }
   
        /// <summary>
        /// Removes the config files from the ConfigPath
        /// </summary>
        public static void CleanConfig()
        {
                // Unlike SaveUserConfig, exceptions here are not caught.
                var filesToDelete = new List<string>();
                filesToDelete.Add(Path.Combine(ConfigPath, System.Configuration.ConfigurationManager.AppSettings["UserConfigFile"]));
                filesToDelete.Add(Path.Combine(ConfigPath, System.Configuration.ConfigurationManager.AppSettings["DeviceFile"]));

                foreach (string file in filesToDelete)
                {
                    if (File.Exists(file))
                        File.Delete(file);
                }

                // The cache folder is deleted recursively and recreated empty, so it exists after
                // a successful call.
                if (Directory.Exists(Path.Combine(ConfigPath, System.Configuration.ConfigurationManager.AppSettings["CacheFolder"])))
                    Directory.Delete(Path.Combine(ConfigPath, System.Configuration.ConfigurationManager.AppSettings["CacheFolder"]), true);

                Directory.CreateDirectory(Path.Combine(ConfigPath, System.Configuration.ConfigurationManager.AppSettings["CacheFolder"]));
        }
    }
}
