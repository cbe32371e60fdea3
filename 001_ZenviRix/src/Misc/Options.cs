using System;
using System.IO;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using DaltaNex.Config;
using Microsoft.Win32;

namespace ZenviRix.Misc;

/// <summary>
/// The desktop's settings, kept as JSON in the app data folder. CurrentOptions holds the defaults
/// until Load reads the file; Load and Save raise OptionsChanged.
/// </summary>
public class Options
{
    private const string OptionsFileName = "options.json";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private static readonly object _saveLock = new();
    private static readonly JsonSerializerOptions _serializerOptions = new() { WriteIndented = true };
    private static string _optionsPath;

    public static Options CurrentOptions { get; private set; } = new();

    public static event Action<Options> OptionsChanged;

    /// <summary>
    /// Whether the options were ever saved, so that the first run asks for them.
    /// </summary>
    public static bool IsConfigured => _optionsPath != null && File.Exists(_optionsPath);

    public string DocumentPath { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ZENMEREX Desktop");

    public bool AutoStartWindows { get; set; }
    public bool HideWindowOnDeactivate { get; set; }
    public bool UseProxy { get; set; }
    public string ProxyHost { get; set; } = string.Empty;
    public int ProxyPort { get; set; }
    public string ProxyUsername { get; set; } = string.Empty;

    [JsonConverter(typeof(DPAPIJsonConverter))]
    public string ProxyPassword { get; set; } = string.Empty;

    public bool XeroLoginEnabled { get; set; }

    [JsonConverter(typeof(DeviceConfigJsonConverter))]
    public DeviceConfig Device { get; set; }

    /// <summary>
    /// A missing file keeps the defaults.
    /// </summary>
    public static void Load(string dataPath)
    {
        _optionsPath = Path.Combine(dataPath, OptionsFileName);
        if (File.Exists(_optionsPath))
        {
            CurrentOptions = JsonSerializer.Deserialize<Options>(File.ReadAllText(_optionsPath), _serializerOptions) ?? new Options();
        }

        OptionsChanged?.Invoke(CurrentOptions);
    }

    /// <summary>
    /// Writes the file and the Run value that starts the program at sign-in, then raises
    /// OptionsChanged.
    /// </summary>
    public static void Save()
    {
        lock (_saveLock)
        {
            File.WriteAllText(_optionsPath, JsonSerializer.Serialize(CurrentOptions, _serializerOptions));

            using var runKey = Registry.CurrentUser.CreateSubKey(RunKey);
            if (CurrentOptions.AutoStartWindows)
            {
                runKey.SetValue(ZenviRix.Properties.Resources.Application_Name,
                    $"\"{Utility.FindStubExecutable(AppContext.BaseDirectory)}\"");
            }
            else
            {
                runKey.DeleteValue(ZenviRix.Properties.Resources.Application_Name, false);
            }
        }

        OptionsChanged?.Invoke(CurrentOptions);
    }

    /// <summary>
    /// Null unless a proxy is in use; its credentials only when a username is set.
    /// </summary>
    public WebProxy GetProxy()
    {
        if (!UseProxy)
        {
            return null;
        }

        var proxy = new WebProxy(ProxyHost, ProxyPort);
        if (!string.IsNullOrEmpty(ProxyUsername))
        {
            proxy.Credentials = new NetworkCredential(ProxyUsername, ProxyPassword);
        }

        return proxy;
    }
}
