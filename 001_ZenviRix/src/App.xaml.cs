/*
 * Runs the tray application as one primary process, chosen by a named mutex. The primary listens
 * on a per-user named pipe, checks out documents named by protocol links, and returns each
 * checked-out file path to the caller. Any later process that has arguments forwards them over the
 * pipe, waits for the path, opens the file and exits. Arguments cross the pipe in the
 * length-prefixed form written by SerializeArgs and read by DeserializeArgs. The reply is the raw
 * UTF-8 path. After each connection IPCHandler closes the pipe and creates a fresh listener, so
 * _server always holds the current one.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommandLine;
using ZenviRix.Misc;
using ZenviRix.Models;
using ZenviRix.Properties;
using ZenviRix.UI;
using Microsoft.Win32;
using NLog;

namespace ZenviRix
{
    public partial class App
    {
        /// <summary>
        /// Every instance opens the mutex by this name, and whichever process creates it first
        /// becomes the primary.
        /// </summary>
        private const string MUTEX_NAME = "ZENMEREX Desktop";
        /// <summary>
        /// OnStartup appends the user name to this, so each user gets a separate pipe.
        /// </summary>
        private const string BASE_IPC_NAME = "ZENMEREX Desktop IPC";
        /// <summary>
        /// OnStartup creates this folder if it is missing, before logging, options or documents use
        /// it.
        /// </summary>
        public static readonly string AppDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZENMEREX Desktop");
        /// <summary>
        /// The initializer captures whatever thread first touches the class, so OnStartup reassigns
        /// it to the UI thread.
        /// </summary>
        public static System.Windows.Threading.Dispatcher UIDispatcher { get; set; } = System.Windows.Threading.Dispatcher.CurrentDispatcher; 
        /// <summary>
        /// Static so ShowNotification and UpdateNotificationIconName can reach it. It stays null in
        /// a forwarding instance and before tray setup, which is why those methods check for null.
        /// </summary>
        private static System.Windows.Forms.NotifyIcon _notifyIcon;
        private Mutex _mutex;
        /// <summary>
        /// True when this process owns the mutex: newly created, acquired after a restart wait, or
        /// abandoned by the previous owner. OnExit releases the mutex only when this is true.
        /// </summary>
        private bool _mutexCreated;
        private NamedPipeServerStream _server;
        private StatusWindow _statusWindow;
        /// <summary>
        /// Must be set in OnStartup before CreateNamedPipeServerStream runs, because that method
        /// reads it.
        /// </summary>
        private static string _ipcName = null;
        /// <summary>
        /// Group 1 is an id without colons and group 2 is a digit count. For example, a link ending
        /// in ":abc:3" yields id "abc" and count 3.
        /// </summary>
        private readonly Regex _documentIdCountRegex = new("^zenmerex:([^:]+):(\\d+)$", RegexOptions.Compiled);
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            if (!Directory.Exists(AppDataPath))
            {
                Directory.CreateDirectory(AppDataPath);
            }
            // Registered early, so a failure anywhere later is logged, shown in a message box and
            // followed by shutdown.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            UIDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            Logging.InitializeLogging();
            _logger.Trace("AppDataPath: {path}", AppDataPath);
            // Options must be loaded before InstallWebView2, which reads the proxy from
            // Options.CurrentOptions.
            Options.Load(AppDataPath);
            // The runtime install is attempted only when the process runs as administrator;
            // otherwise startup continues without it.
            if (!Utility.WebView2Available() && IsAdministrator())
            {
                await InstallWebView2();
            }
            _logger.Debug($"Initializing {ZenviRix.Properties.Resources.Application_Name} Version {Utility.GetProductVersion()}");
            _logger.Debug("Assembly Location: {location}", Assembly.GetExecutingAssembly().Location);
            // Backslashes in the user name become dashes; for example "a\b" gives a pipe name
            // ending in "- a-b".
            _ipcName = $"{BASE_IPC_NAME} - {Environment.UserName.Replace('\\', '-')}";
            // With initiallyOwned true, a process that creates the mutex owns it at once;
            // otherwise _mutexCreated is false and the process does not own it.
            _mutex = new Mutex(true, MUTEX_NAME, out _mutexCreated);
            // if restarting, check if mutex is released for 60 seconds
            if (e.Args.Contains("--restart") && !_mutexCreated)
            {
                try
                {
                    _logger.Info("Waiting for mutex");
                    // Restart launches the new process with --restart and then shuts down. This
                    // wait, up to 60 seconds, lets the old primary release the mutex in OnExit. It
                    // returns true once ownership is acquired.
                    _mutexCreated = _mutex.WaitOne(TimeSpan.FromSeconds(60));
                    _logger.Info("Mutex released");
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex means the previous owner exited without releasing it, but
                    // the wait still grants ownership, so this process counts as the primary.
                    _mutexCreated = true;
                }

                if (!_mutexCreated)
                {
                    _logger.Warn("Mutex wait time-out, shutting down");
                    // Shutdown only queues the exit; execution continues into the non-owner branch
                    // below.
                    Current.Shutdown();
                }
            }
            if (!_mutexCreated)
            {
                _logger.Debug("Mutex not created.");
                // mutex not created, and we have args, then send to primary and exit
                if (e.Args.Length != 0)
                {
                    try
                    {
                        // Kept visible while the primary checks out the document, and closed once
                        // a reply arrives or the read fails.
                        var window = new OpeningDocumentWindow();
                        window.Show();
                        _logger.Debug("Writing arguments to named pipe: {args}", string.Join(' ', e.Args));
                        var connectAttempts = 0;
                        NamedPipeClientStream clientStream;
                        // Each try uses a fresh client stream. The post-increment test passes for
                        // counter values 0, 1 and 2, so there are at most four attempts, each
                        // lasting up to 10 seconds.
                        do
                        {
                            // client tried to open before zenmerex completed stub installation, so retry
                            clientStream = new NamedPipeClientStream(".", _ipcName, PipeDirection.InOut);
                            try
                            {
                                // When the 10-second timeout fires, ConnectAsync throws. The
                                // exception is logged and the loop tries again.
                                var connectToken = new CancellationTokenSource(10000).Token;
                                await clientStream.ConnectAsync(connectToken);
                            }
                            catch (Exception ex)
                            {
                                _logger.Error(ex, "Failed to connect to named pipe, attempts = {attempts}", connectAttempts);
                            }
                            if (clientStream.IsConnected)
                            {
                                break;
                            }
                        } while (connectAttempts++ < 3);
                        if (!clientStream.IsConnected)
                        {
                            window.Close();
                            MessageBox.Show(ZenviRix.Properties.Resources.Time_out_downloading_document__restart_ZENMEREX_Desktop_and_try_again_, ZenviRix.Properties.Resources.Error);
                            Current.Shutdown();
                        }

                        // serialize arguments
                        SerializeArgs(clientStream, e.Args);
                        // wait for response
                        var buffRead = new byte[4096];
                        // Sixty seconds matches the wait inside the primary's ParseCommandLine
                        // before it replies.
                        var tokenRead = new CancellationTokenSource(60000).Token;
                        // If the primary closes the pipe without writing a path, the read returns
                        // 0 and the status is left unchanged.
                        var count = await clientStream.ReadAsync(buffRead, tokenRead);
                        if (count > 0)
                        {
                            // The whole 4096-byte buffer is decoded, so the trailing zero bytes
                            // left after a shorter path are trimmed off.
                            var downloadPath = Encoding.UTF8.GetString(buffRead).TrimEnd('\0');
                            // The path is opened only if it names an existing file; an empty or
                            // partial reply shows the error status instead.
                            if (!string.IsNullOrEmpty(downloadPath) && File.Exists(downloadPath))
                            {
                                window.Status = ZenviRix.Properties.Resources.Opening_document___;
                                _logger.Debug("Opening file... {file_name}", downloadPath);
                                Utility.OpenWithDefaultProgram(downloadPath);
                            }
                            else
                            {
                                window.Status = ZenviRix.Properties.Resources.Error_downloading_document_file;
                                _logger.Warn("No filename received in pipe {args} {fileName}", e.Args, downloadPath);
                            }
                        }
                        window.Close();
                        await Task.Delay(2000, CancellationToken.None);
                        clientStream.Close();
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Failed to write arguments to named pipe");
                    }
                }
                // A non-owning process always exits here, whether or not it forwarded arguments.
                Current.Shutdown();
            }
            else
            {
                // primary, so proceed with initialization
                try
                {
                    // install the protocol handler registry keys
                    if (!Utility.CheckRegistryKeys())
                    {
                        // Writes the per-user protocol registration when Utility.CheckRegistryKeys
                        // reports it missing.
                        InstallRegistryKeys();
                    }
                    if (!Options.IsConfigured)
                    {
                        // On first run a modal settings dialog blocks startup until it closes,
                        // before DocumentManager is initialized.
                        new SettingsWindow().ShowDialog();
                    }
                    DocumentManager.Initialize(AppDataPath);
                    _logger.Debug("Mutex created, creating named pipe");
                    // The stream is passed as the async state, and IPCHandler recovers it from
                    // AsyncState.
                    _server = CreateNamedPipeServerStream();
                    _server.BeginWaitForConnection(IPCHandler, _server);
                    _logger.Debug("Listening for connections");
                    // create tray icon
                    _logger.Trace("Creating tray icon");
                    // Created up front so the first left click on the tray icon already has a
                    // window to place.
                    _statusWindow = new StatusWindow();
                    _notifyIcon = new System.Windows.Forms.NotifyIcon
                    {
                        Text = ZenviRix.Properties.Resources.Application_Name,
                        ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(),
                        Visible = true,
                        Icon = ZenviRix.Properties.Resources.plane
                    };
                    // Menu items appear in the order they are added: log, settings, restart, exit.
                    _notifyIcon.ContextMenuStrip.Items.Add(ZenviRix.Properties.Resources.Show_Log, null, OnClickShowLog);
                    _notifyIcon.ContextMenuStrip.Items.Add(ZenviRix.Properties.Resources.Settings, null, OnClickSettings);
                    _notifyIcon.ContextMenuStrip.Items.Add(ZenviRix.Properties.Resources.Restart, null, OnClickRestart);
                    _notifyIcon.ContextMenuStrip.Items.Add(ZenviRix.Properties.Resources.Exit, null, OnClickExit);
                    _notifyIcon.MouseClick += NotifyIconOnClick;
                    await AuthenticationManager.CheckDevice(false);
                    Updater.Initialize();
                    // parse command line for zenmerex protocol and open if found
                    await Task.Run(() =>
                    {
                        // Runs on a pool thread because ParseCommandLine blocks for up to 60
                        // seconds while checkout runs, which would otherwise freeze the UI thread.
                        var document = ParseCommandLine(e.Args);
                        if (document != null && !string.IsNullOrEmpty(document.Path))
                        {
                            Utility.OpenWithDefaultProgram(document.Path);
                        }
                    }).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // The exception is logged and then rethrown, so it still reaches the
                    // unhandled-exception path.
                    _logger.Error(ex, ex.Message);
                    throw;
                }
            }
        }

        private static void OnClickRestart(object sender, EventArgs e)
        {
            Restart();
        }

        /// <summary>
        /// Custom binary format for passing arguments from client to primary on named-pipe.
        /// Doing this manually because binary serialization throws a cast exception for no reason.
        /// Format of stream will be:
        /// - 1 byte - number of args
        /// - 2 bytes - length of arg 1
        /// - n bytes - arg 1 (UTF8 encoding)
        /// - 2 bytes - length of arg 2
        /// - n bytes - arg 2 (UTF8 encoding)
        /// - ...
        /// </summary>
        private static void SerializeArgs(Stream clientStream, IReadOnlyCollection<string> args)
        {
            // The writer is not disposed, which leaves the pipe open for the reply read in
            // OnStartup. A byte count and Int16 lengths limit the format to 255 arguments of at
            // most 32767 bytes each. For example, ["a.exe", "--open"] becomes 1 + 2 + 5 + 2 + 6 =
            // 16 bytes.
            var serializeStream = new BinaryWriter(clientStream);
            serializeStream.Write((byte)args.Count);
            foreach (var arg in args)
            {
                var argBytes = Encoding.UTF8.GetBytes(arg);
                serializeStream.Write((short)argBytes.Length);
                serializeStream.Write(argBytes);
            }
        }

        /// <summary>
        /// Downloads the WebView2 runtime and installs it. Shows the <see cref="InstallingComponentsWindow"/>
        /// while installing.
        /// </summary>
        private async Task InstallWebView2()
        {
            // The download URL comes from the application's config file, under appSettings.
            var installLink = ConfigurationManager.AppSettings["WebView2InstallLink"];
            var proxy = Options.CurrentOptions.GetProxy();
            _logger.Debug("Downloading WebView2 runtime {url} {proxy}", installLink, proxy);
            var window = new InstallingComponentsWindow();
            window.Show();
            try
            {
                // A custom handler is used only when Options supplies a proxy; otherwise a default
                // client is created.
                using var httpClient = proxy == null ? new HttpClient() : new HttpClient(new HttpClientHandler()
                {
                    Proxy = proxy
                });
                await using var httpStream = await httpClient.GetStreamAsync(installLink);
                // Uses a fixed temp file name; FileMode.Create overwrites any earlier download.
                var installPath = Path.Combine(Path.GetTempPath(), "FDAWebView2Install.exe");
                // The inner using block closes the file, flushing it and releasing the handle,
                // before the installer is started from it.
                await using (var stream = File.Open(installPath, FileMode.Create, FileAccess.ReadWrite))
                {
                    await httpStream.CopyToAsync(stream);
                }

                var installFinished = new AutoResetEvent(false);
                var startInfo = new ProcessStartInfo(installPath)
                {
                    Arguments = "/silent /install"
                };
                using var installProcess = new Process
                {
                    StartInfo = startInfo,
                    EnableRaisingEvents = true
                };
                installProcess.Start();
                // EnableRaisingEvents must be true for Exited to fire. The event sets
                // installFinished, which ToTask turns into an awaitable task.
                installProcess.Exited += (_, _) => installFinished.Set();
                var installTask = installFinished.ToTask(() => true);
                // Races the installer against a two-minute delay. If the delay wins, only an error
                // is logged and startup continues.
                await Task.WhenAny(installTask, Task.Delay(TimeSpan.FromMinutes(2)));
                if (installTask.IsCompletedSuccessfully)
                {
                    _logger.Debug("Installed WebView2 runtime");
                }
                else
                {
                    _logger.Error("Timeout installing WebView2 runtime");
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to download WebView2 runtime");
            }
            finally
            {
                // Closes the progress window on every outcome: success, timeout or exception.
                window.Close();
            }
        }

        private static void OnClickSettings(object sender, EventArgs e)
        {
            new SettingsWindow().ShowDialog();
        }
        private void NotifyIconOnClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // A left click shows the status window; any other button opens the context menu.
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                if (_statusWindow == null)
                {
                    _statusWindow = new StatusWindow();
                }
                // bottom right of the screen
                var desktopWorkingArea = SystemParameters.WorkArea;
                // WorkArea excludes the taskbar, so the window sits 10 px from the right edge with
                // its bottom flush with the usable area. For example, with Right = 1920 and Width
                // = 300, Left is 1610.
                _statusWindow.Left = desktopWorkingArea.Right - _statusWindow.Width - 10;
                _statusWindow.Top = desktopWorkingArea.Bottom - _statusWindow.Height;
                _statusWindow.Show();
                _statusWindow.Activate();
            }
            else
            {
                _notifyIcon?.ContextMenuStrip.Show();
            }
        }

        private void InstallRegistryKeys()
        {
            // Deleting the machine-wide class key needs elevation, so it is only attempted as
            // administrator. The registration below is always written for the current user.
            if (IsAdministrator())
            {
                if (Registry.LocalMachine.OpenSubKey("Software\\Classes\\ZENMEREX") != null)
                {
                    // delete key if exists
                    Registry.LocalMachine.DeleteSubKeyTree("Software\\Classes\\ZENMEREX");
                }
            }

            // Turns the assembly path into the executable path; for example "C:\x\App.dll" becomes
            // "C:\x\App.exe".
            var fileName = Assembly.GetExecutingAssembly().Location.Replace("dll", "exe");
            _logger.Trace("Setting custom protocol registry keys, exe path {fileName}", fileName);
            var key = Registry.CurrentUser.CreateSubKey("Software\\Classes\\ZENMEREX");
            // An empty-named default value plus a "URL Protocol" value mark the key as a URL
            // protocol handler for Windows.
            key.SetValue(string.Empty, "URL:ZENMEREX Protocol");
            key.SetValue("URL Protocol", "ZENMEREX");

            var subKey = key.CreateSubKey("DefaultIcon");
            subKey.SetValue(string.Empty, Assembly.GetExecutingAssembly().Location.Replace("dll", "exe"));

            subKey = key.CreateSubKey("shell\\open\\command");
            // Windows substitutes the clicked link for %1, so the process starts with --open
            // followed by the link.
            subKey.SetValue(string.Empty, $"\"{fileName}\" --open %1");
            // Blocks the calling thread, the UI thread during startup, for five seconds.
            Thread.Sleep(5000);
        }

        /// <summary>
        /// Runs for any unhandled exception. A message is shown only when the object is an
        /// Exception, but shutdown happens in every case.
        /// </summary>
        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception exception)
            {
                _logger.Error(exception, "Fatal application error");
                MessageBox.Show(exception.Message, ZenviRix.Properties.Resources.Error);
            }
            Current.Shutdown();
        }

        /// <summary>
        /// Runs as the BeginWaitForConnection callback, off the UI thread. Every exit path closes
        /// the current pipe before creating the next listener, because the pipe allows only one
        /// server instance.
        /// </summary>
        private void IPCHandler(IAsyncResult ar)
        {
            // form call from 2nd instance
            if (ar.AsyncState is not NamedPipeServerStream pipeServer)
            {
                return;
            }
            try
            {
                // An IOException here, for example a client disconnecting, makes the handler
                // discard this stream and listen again.
                pipeServer.EndWaitForConnection(ar);
            }
            catch (IOException exc)
            {
                _logger.Error(exc, "Error retrieving pipe data");
                pipeServer.Close();
                _server = CreateNamedPipeServerStream();
                _server.BeginWaitForConnection(IPCHandler, _server);
                return;
            }
            // expected args format:
            // [0] - Full path to executable, always the first arg
            // [1] - "--open", only if "zenmerex:" protocol handler used
            // [2] - zenmerex protocol link, only if "zenmerex:" protocol handler used
            // [1] - path to excel or word document, hopefully only for debug
            var args = DeserializeArgs(pipeServer);
            if (args == null)
            {
                _logger.Warn("Args expected but not received");
                pipeServer.Close();
                _server = CreateNamedPipeServerStream();
                _server.BeginWaitForConnection(IPCHandler, _server);
                return;
            }
            _logger.Debug("Received arguments from named pipe: " + string.Join(' ', args));
            // ParseCommandLine can block this callback for up to 60 seconds, and no new connection
            // is accepted until it returns.
            var document = ParseCommandLine(args);
            if (!string.IsNullOrEmpty(document?.Path))
            {
                // The reply is the bare UTF-8 path with no length prefix. If no path exists,
                // nothing is written, and the client's read returns 0 when the pipe closes.
                var buffWrite = Encoding.UTF8.GetBytes(document.Path);
                pipeServer.Write(buffWrite, 0, buffWrite.Length);
            }
            pipeServer.Close();
            _server = CreateNamedPipeServerStream();
            _server.BeginWaitForConnection(IPCHandler, _server);
        }

        /// <summary>
        /// Reads the layout written by SerializeArgs. Any exception, such as the stream ending
        /// early or a negative length, returns null. The reader is not disposed, which keeps the
        /// pipe open for the reply.
        /// </summary>
        private string[] DeserializeArgs(Stream server)
        {
            try
            {
                var args = new List<string>();
                var deserializeStream = new BinaryReader(server);
                var argCount = deserializeStream.ReadByte();
                for (var i = 0; i < argCount; i++)
                {
                    var argLen = deserializeStream.ReadInt16();
                    var argBytes = deserializeStream.ReadBytes(argLen);
                    args.Add(Encoding.UTF8.GetString(argBytes));
                }

                return args.ToArray();
            }
            catch (Exception exc)
            {
                _logger.Error(exc, "Error deserializing arguments");
                return null;
            }
        }

        /// <summary>
        /// Creates <see cref="NamedPipeServerStream"/> and configures access to only the current user
        /// </summary>
        private static NamedPipeServerStream CreateNamedPipeServerStream()
        {
            var pipeSecurity = new PipeSecurity();
            using var identity = WindowsIdentity.GetCurrent();
            var sid = identity.User;
            // Grants read and write access only to the current user's SID.
            pipeSecurity.SetAccessRule(new PipeAccessRule(sid, PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));
            // With a maximum of one instance, the previous stream must be closed before this
            // succeeds. Asynchronous mode is needed for BeginWaitForConnection, and message mode
            // sends each write as one message.
            return NamedPipeServerStreamAcl.Create(_ipcName, PipeDirection.InOut, 1, PipeTransmissionMode.Message, PipeOptions.Asynchronous, 0, 0, pipeSecurity);
        }

        private CheckedOutDocument ParseCommandLine(string[] args)
        {
            var signal = new AutoResetEvent(false);
            _logger.Debug("Parsing command line arguments: " + string.Join(' ', args));
            // Unknown arguments are ignored, so flags such as --restart do not make parsing fail.
            var result = new Parser(with => with.IgnoreUnknownArguments = true).ParseArguments<CommandLineOptions>(args);
            CheckedOutDocument document = null;

            // no need to await, is cached unless it fails
            _ = AuthenticationManager.CheckDevice(false).ConfigureAwait(false);
            // prompt to login
            PromptForLogin();
            // The async callback returns at its first await, and WaitOne below holds the thread
            // until signal is set. If parsing fails, the callback never runs and the wait lasts
            // the full 60 seconds.
            result.WithParsed(async o =>
            {
                if (string.IsNullOrEmpty(o.URL))
                {
                    signal.Set();
                    return;
                }
                // check for special zenmerex:$documentId:$count protocol URL
                int? count = null;
                string documentId;
                var match = _documentIdCountRegex.Match(o.URL);
                if (match.Success)
                {
                    documentId = match.Groups[1].Value;
                    count = int.Parse(match.Groups[2].Value);
                }
                else
                {
                    // Without a count, every occurrence of the scheme prefix is removed and the
                    // remainder is used as the id, with count left null.
                    documentId = o.URL.Replace("zenmerex:", "");
                }
                document = await DocumentManager.CheckOut(documentId, count);
                signal.Set();
            });

            // Returns null when there was no URL, or when checkout takes longer than 60 seconds.
            signal.WaitOne(60000);
            return document;
        }

        /// <summary>
        /// Prompts user with message box if not logged in
        /// </summary>
        private void PromptForLogin()
        {
            if (AuthenticationManager.IsLoggedIn)
            {
                return;
            }

            // Called from pool threads, so the status window is activated through the Dispatcher.
            // Invoke blocks until that call has run.
            Dispatcher.Invoke(() =>
            {
                _statusWindow?.Activate();
            });
            var result = MessageBox.Show(ZenviRix.Properties.Resources.You_are_currently_logged_out__would_you_like_to_login_now_, ZenviRix.Properties.Resources.Application_Name, MessageBoxButton.YesNo);
            if (result == MessageBoxResult.Yes)
            {
                // Not awaited: choosing Yes starts the check and returns immediately.
                AuthenticationManager.CheckDevice(true).ConfigureAwait(false);
            }
        }

        private static void OnClickShowLog(object sender, EventArgs e)
        {
            // Looks in AppDataPath under the file name Logging uses; if that file does not exist,
            // a message is shown instead.
            var logPath = Path.Combine(AppDataPath, Logging.LogFilename);
            if (!File.Exists(logPath))
            {
                MessageBox.Show(ZenviRix.Properties.Resources.Log_file_doesn_t_exist);
                return;
            }
            Utility.OpenWithDefaultProgram(logPath);
        }

        private static void OnClickExit(object sender, EventArgs e)
        {
            Current.Shutdown();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (_notifyIcon != null)
            {
                _notifyIcon.Visible = false;
            }
            // Only the owner releases the mutex and closes the pipe. ReleaseMutex requires the
            // owning thread; the mutex is taken on the UI thread in OnStartup, where OnExit also
            // runs.
            if (_mutexCreated)
            {
                _mutex?.ReleaseMutex();
                _server?.Close();
            }
            base.OnExit(e);
        }

        public static void ShowNotification(string message)
        {
            ShowNotification(message, TimeSpan.FromSeconds(5));
        }

        public static void ShowNotification(string message, TimeSpan timeout)
        {
            // The timeout is converted to whole milliseconds. Nothing is shown when the tray icon
            // does not exist.
            _notifyIcon?.ShowBalloonTip((int)timeout.TotalMilliseconds, ZenviRix.Properties.Resources.ZENMEREX, message, System.Windows.Forms.ToolTipIcon.Info);
        }

        private static bool IsAdministrator()
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            // Reports whether the current process token is in the built-in Administrators role.
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Updates the notification icon based on connected/disconnected or update available
        /// </summary>
        public static void UpdateNotificationIconName()
        {
            if (_notifyIcon == null)
            {
                return;
            }

            // Checks run in priority order and the first match wins. For example, an account that
            // is logged in and connected, with both an update pending and an update error, shows
            // the update icon.
            if (!AuthenticationManager.IsLoggedIn)
            {
                _notifyIcon.Icon = ZenviRix.Properties.Resources.plane_red;
                _notifyIcon.Text = $"{ZenviRix.Properties.Resources.Application_Name} - {ZenviRix.Properties.Resources.Offline}";
            }
            else if (!AuthenticationManager.IsAblyConnected)
            {
                _notifyIcon.Icon = ZenviRix.Properties.Resources.plane_alert;
                _notifyIcon.Text = $"{ZenviRix.Properties.Resources.Application_Name} - {ZenviRix.Properties.Resources.Check_in_via_web_may_be_delayed_}";
            }
            else if (Updater.UpdatePending)
            {
                _notifyIcon.Icon = ZenviRix.Properties.Resources.plane_update;
                _notifyIcon.Text = $"{ZenviRix.Properties.Resources.Application_Name} - {ZenviRix.Properties.Resources.An_update_is_available}";
            }
            else if (Updater.UpdateError)
            {
                _notifyIcon.Icon = ZenviRix.Properties.Resources.plane_alert;
                _notifyIcon.Text = $"{ZenviRix.Properties.Resources.Application_Name} - {ZenviRix.Properties.Resources.Error_downloading_update___}";
            }
            else
            {
                _notifyIcon.Icon = ZenviRix.Properties.Resources.plane;
                _notifyIcon.Text = ZenviRix.Properties.Resources.Application_Name;
            }
        }

        public static void Restart()
        {
            // Looks for the stub launcher in the assembly's folder. If it is missing, the method
            // returns without restarting or shutting down.
            var startFile = Utility.FindStubExecutable(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            if (!File.Exists(startFile))
            {
                return;
            }
            var args = new ProcessStartInfo
            {
                FileName = startFile,
                WorkingDirectory = Path.GetDirectoryName(startFile),
                UseShellExecute = false,
                Arguments = "--restart"
            };
            Process.Start(args);
            Current.Shutdown();
        }
    }
}
