using ZenviRix.Misc;
using DaltaNex.Config.Utils;
using DaltaNex.Model;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ZenviRix
{
    public static class Logging
    {
        #region Properties

        /// <summary>
        /// Just the filename, not full path (to make searching easier)
        /// </summary>
        public static string LogFilename
        {
            get
            {
#if DEBUG
				return "log-debug.txt";
#else
                return "log.txt";
#endif
            }

        }

        #endregion Properties

        #region Public Methods

        /// <summary>
        /// Initializes NLog configuration
        /// </summary>
        public static void InitializeLogging()
        {

#if DEBUG
            string appDataPath = Directory.GetCurrentDirectory();
#else
            string appDataPath = App.AppDataPath;
#endif

            var config = new LoggingConfiguration();

            // Custom JSON layout for DataDog
            var ddJsonLayout = new JsonLayout()
            {
                IncludeEventProperties = true,
                IncludeScopeProperties = true,
                Attributes =
                {
                    // DataDog reserved and tracked attributes
                    new JsonAttribute("level", "${uppercase:${level}}"),
                    new JsonAttribute("service", "zenvirix"),
                    new JsonAttribute("timestamp", "${longdate}"),
                    new JsonAttribute("message", "${message}"),
                    new JsonAttribute("exception", "${exception:format=tostring}"),

                    // Custom global attributes
                    new JsonAttribute("process_id", "${gdc:ProcessID}"),

                    new JsonAttribute("user_id", "${gdc:UserId}"),
                    new JsonAttribute("customer_id", "${gdc:CustomerId}"),
                    new JsonAttribute("username", "${gdc:UserName}"),
                    new JsonAttribute("customer_name", "${gdc:CustomerName}"),
                    new JsonAttribute("callsite", "${callsite}"),
                    new JsonAttribute("version", "${gdc:Version}"),

                    // Device and Install ID are used together to track between processes
                    new JsonAttribute("device_id", "${gdc:DeviceId}"), // Requires too many fields to set in global config
                    new JsonAttribute("installation_id", "${gdc:InstallationId}"), // Requires too many fields to set in global config

                    new JsonAttribute("execution_id", "${gdc:ExecutionId}"),

                    new JsonAttribute("authentication_type", "${scopeproperty:AuthenticationType}"), // Type from UserSource.cs
                    new JsonAttribute("error_code", "${scopeproperty:ErrorCode}"), // Type from ErrorCode.cs

                    new JsonAttribute("document_id", "${scopeproperty:document_id}"),

                    new JsonAttribute("env", GetEnvironment())
                },

            };

            config.AddRule(LogLevel.Trace, LogLevel.Fatal, new ColoredConsoleTarget()
            {
                Layout =
#if DEBUG
                "${longdate}|${level:uppercase=true}|DEBUG|${callsite}|${gdc:ProcessID}|${message} ${exception:format=tostring} ${scopeproperty:document_id}",
#else
                "${longdate}|${level:uppercase=true}|${gdc:ProcessID}|${logger}:${message} ${exception:format=tostring} ${scopeproperty:document_id}",
#endif
            });

            config.AddRule(LogLevel.Info, LogLevel.Fatal, new FileTarget()
            {
                AutoFlush = true,
                FileName = Path.Combine(appDataPath, LogFilename),
                ConcurrentWrites = true,
                KeepFileOpen = false,
                Layout =
#if DEBUG
                "${longdate}|${level:uppercase=true}|DEBUG|${callsite}|${gdc:ProcessID}|${message} ${exception:format=tostring} ${scopeproperty:document_id}",
#else
                    "${longdate}|${level:uppercase=true}|${gdc:ProcessID}|${logger}:${message} ${exception:format=tostring} ${scopeproperty:document_id}",
#endif
            });

            config.AddRule(_datadogLogLevel, LogLevel.Fatal, new ProxyDataDogTarget()
            {
                Layout = ddJsonLayout,
                Name = DATADOG_TARGET_NAME,
                ApiKey = ConfigurationManager.AppSettings["DataDogAPIKey"],
                IncludeAllProperties = true,
                Proxy = Options.CurrentOptions.GetProxy()
            });

            // Used by Datadog to identify the version
            var fvi = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);

            // Set default GDC values
            GlobalDiagnosticsContext.Set("ProcessID", Environment.ProcessId);
            GlobalDiagnosticsContext.Set("Version", fvi.FileVersion);
            GlobalDiagnosticsContext.Set("ExecutionId", Guid.NewGuid()); // Will be same within single process

            LogManager.Configuration = config;

            Options.OptionsChanged += UpdateProxy;
        }

        /// <summary>
        /// Returns environment layout based on app config
        /// </summary>
        private static Layout GetEnvironment()
        {
            ConfigurationEnvironment environment;
            if (!Enum.TryParse(ConfigurationManager.AppSettings["Environment"], true, out environment))
            {
                environment = ConfigurationEnvironment.Production;
            }

            return environment switch
            {
                ConfigurationEnvironment.Production => "production",
                ConfigurationEnvironment.Sandbox => "preprod",
                ConfigurationEnvironment.Development => "dev",
                _ => "unknown",
            };
        }

        /// <summary>
        /// Set Datadog minimum log level
        /// NOTE: If multiple users on machine the logging level will be for the last user to login after the app was opened
        /// </summary>
        /// <param name="user"></param>
        public static void SetDatadogLoggingLevel(User user)
        {
            GlobalDiagnosticsContext.Set("UserId", user.Id);
            GlobalDiagnosticsContext.Set("UserName", user.Email);
            GlobalDiagnosticsContext.Set("CustomerId", user.Customer.Id);
            GlobalDiagnosticsContext.Set("CustomerName", user.Customer.Name);

            // Check if user setting exists
            if (user.Settings == null || !user.Settings.ContainsKey("zenmerex_desktop_log_level"))
            {
                return;
            }

            // Set log level if defined
            LogLevel logLevel = LogLevel.FromString(user.Settings["zenmerex_desktop_log_level"].ToString() ?? _datadogLogLevel.ToString());
            if (logLevel == _datadogLogLevel)
            {
                return;
            }

            Target datadog = LogManager.Configuration.FindTargetByName(DATADOG_TARGET_NAME);

            var loggingRule = LogManager.Configuration.LoggingRules.FirstOrDefault(e => e.Targets.Contains(datadog));
            loggingRule?.SetLoggingLevels(logLevel, LogLevel.Fatal);

            _logger.Trace("Setting DataDog minimum loglevel to {loglevel}", logLevel);
            _datadogLogLevel = logLevel;
            LogManager.ReconfigExistingLoggers();
        }

        #endregion Public Methods

        #region Events

        public static void UpdateProxy(Options currentOptions)
        {
            if (LogManager.Configuration.FindTargetByName(DATADOG_TARGET_NAME) is ProxyDataDogTarget datadog)
            {
                datadog.UpdateProxy(currentOptions.GetProxy());
            }
        }

        #endregion Events

        #region Variables

        private static LogLevel _datadogLogLevel = LogLevel.Info;
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private const string DATADOG_TARGET_NAME = "DataDog";

        #endregion Variables
    }
}
