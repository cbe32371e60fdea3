/*
 * Updates the program in place from a JSON manifest. Initialize deletes the files the last update
 * set aside, then starts a timer whose first tick is immediate. A check reads the manifest's
 * version and url. Only a version above the running assembly's leads to downloading the package to
 * a temp file and extracting it over the program folder, after which UpdatePending stops further
 * checks.
 */
using System;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using ZenviRix.Misc;
using NLog;

namespace ZenviRix;

/// <summary>
/// Checks the update manifest at start and every hour; a newer version's package (a zip of the
/// program's folder) is downloaded and applied into the program's folder, and takes effect at the
/// next restart. Events are raised on the UI thread.
/// </summary>
public static class Updater
{
    private const string ReplacedFileSuffix = ".replaced";
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
    private static readonly TimeSpan _checkInterval = TimeSpan.FromHours(1);
    private static readonly string _programFolder = AppContext.BaseDirectory;
    private static Timer _timer;
    /// <summary>
    /// This is 1 while a check runs and 0 otherwise; the Interlocked swap lets only one timer
    /// callback check at a time.
    /// </summary>
    private static int _checking;

    public static event Action<Version> UpdateAvailable;
    public static event Action<Version> ApplyingUpdate;
    public static event Action<int> ApplyStatus;
    public static event Action ApplyFinished;
    public static event Action<string> ApplyUpdateError;

    public static bool UpdatePending { get; private set; }
    public static bool UpdateError { get; private set; }

    public static void Initialize()
    {
        RemoveReplacedFiles();
        // The static field keeps the timer from being garbage-collected, which would stop the
        // checks. The callback discards the task, and CheckForUpdate catches its own errors.
        _timer = new Timer(_ => _ = CheckForUpdate(), null, TimeSpan.Zero, _checkInterval);
    }

    public static void Restart()
    {
        App.Restart();
    }

    /// <summary>
    /// Files that an earlier update renamed aside are free once that program has ended.
    /// </summary>
    private static void RemoveReplacedFiles()
    {
        // The search covers subfolders, because Apply sets files aside in any folder of the
        // package.
        foreach (var file in Directory.EnumerateFiles(_programFolder, "*" + ReplacedFileSuffix, SearchOption.AllDirectories))
        {
            try
            {
                File.Delete(file);
            }
            catch (Exception e)
            {
                _logger.Warn(e, "Unable to remove replaced file {file}", file);
            }
        }
    }

    private static async Task CheckForUpdate()
    {
        // A tick that finds a check still running returns at once rather than waiting.
        if (UpdatePending || Interlocked.Exchange(ref _checking, 1) == 1)
        {
            return;
        }

        try
        {
            using var client = AuthenticationManager.CreateHttpClient(Options.CurrentOptions);
            var manifestUrl = new Uri(ConfigurationManager.AppSettings["UpdateUrl"]);
            using var response = await client.GetAsync(manifestUrl);
            if (!response.IsSuccessStatusCode)
            {
                Fail(string.Format(ZenviRix.Properties.Resources.Error_downloading_update_manifest__Status_code___0_, (int)response.StatusCode));
                return;
            }

            var manifest = JsonNode.Parse(await response.Content.ReadAsStringAsync());
            var version = Version.Parse((string)manifest["version"]);
            UpdateError = false;
            // A manifest "1.3" beats a running 1.2.0.0. A manifest "1.2" returns here, because its
            // unset parts compare as -1 and so it is less than 1.2.0.0.
            if (version <= Assembly.GetExecutingAssembly().GetName().Version)
            {
                return;
            }

            _logger.Info("Applying update {version}", version);
            Raise(() => ApplyingUpdate?.Invoke(version));
            // A relative package url resolves against the manifest's URL, so "pkg.zip" means the
            // file beside the manifest.
            var package = await Download(client, new Uri(manifestUrl, (string)manifest["url"]));
            try
            {
                Apply(package);
            }
            finally
            {
                File.Delete(package);
            }

            UpdatePending = true;
            Raise(() => ApplyFinished?.Invoke());
            Raise(() => UpdateAvailable?.Invoke(version));
        }
        catch (Exception e)
        {
            _logger.Error(e, "Error updating");
            Fail(e.Message);
            // ApplyFinished is raised on failure too, so a listener that saw ApplyingUpdate also
            // sees an end.
            Raise(() => ApplyFinished?.Invoke());
        }
        finally
        {
            _checking = 0;
        }
    }

    private static async Task<string> Download(HttpClient client, Uri url)
    {
        // ResponseHeadersRead lets the body stream to disk with progress instead of being buffered
        // whole.
        using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength;
        var path = Path.GetTempFileName();
        await using var source = await response.Content.ReadAsStreamAsync();
        await using var target = File.Create(path);
        var buffer = new byte[81920];
        long received = 0;
        var reported = -1;
        int read;
        while ((read = await source.ReadAsync(buffer)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read));
            received += read;
            // Without a Content-Length, total is null and progress stays 0. For example, 250 of
            // 1,000 bytes gives 25. Only a change in the whole percent raises ApplyStatus, so
            // there are at most 101 events.
            var percent = total > 0 ? (int)(received * 100 / total) : 0;
            if (percent != reported)
            {
                reported = percent;
                Raise(() => ApplyStatus?.Invoke(percent));
            }
        }

        return path;
    }

    /// <summary>
    /// Windows lets a running program's files be renamed but not overwritten, so each file that
    /// the package replaces is first renamed aside.
    /// </summary>
    private static void Apply(string package)
    {
        using var archive = ZipFile.OpenRead(package);
        foreach (var entry in archive.Entries)
        {
            // Entries with an empty Name are folders; folders are created from the file paths
            // instead.
            if (string.IsNullOrEmpty(entry.Name))
            {
                continue;
            }

            var target = Path.Combine(_programFolder, entry.FullName);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            if (File.Exists(target))
            {
                // Overwriting replaces a .replaced file that RemoveReplacedFiles couldn't delete.
                File.Move(target, target + ReplacedFileSuffix, true);
            }

            // ExtractToFile without overwrite throws if the target exists, which the rename above
            // prevents.
            entry.ExtractToFile(target);
        }
    }

    private static void Fail(string message)
    {
        UpdateError = true;
        Raise(() => ApplyUpdateError?.Invoke(message));
    }

    private static void Raise(Action raise)
    {
        App.UIDispatcher.Invoke(raise);
    }
}
