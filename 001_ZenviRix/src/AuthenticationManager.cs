/*
 * Tracks whether the app is logged in by checking the device against the server and, when asked,
 * authenticating and registering it, then loading the user's details and feature toggles. The
 * static constructor resets state, clears stored config when the configured environment changes,
 * and builds the encryption service and API client. It also rebuilds that client whenever options
 * change. CheckDevice is the central path; it runs again after the machine resumes and every 15
 * minutes on a background thread started after the first success. All login changes go through
 * OnLoginStatusChanged, which raises LoginStatusChanged on the UI dispatcher.
 */
using ZenviRix.Authentication;
using ZenviRix.Misc;
using DaltaNex.Config;
using DaltaNex.Config.Utils;
using DaltaNex.Encryption;
using DaltaNex.Http;
using DaltaNex.Model;
using DaltaNex.Repository.Api;
using Microsoft.Win32;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DeviceConfigProvider = ZenviRix.Misc.DeviceConfigProvider;

namespace ZenviRix
{
    public static class AuthenticationManager
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();


        public delegate Task dLoginStatusChanged(bool loggedIn, bool firstConnection);

        public delegate Task dAblyStatusChanged(bool connected);

        /// <summary>
        /// This default client is replaced in the static constructor by CreateMetatronClient, and
        /// again on every OptionsChanged.
        /// </summary>
        public static MetatronClient MetatronClient { get; set; } = new (new HttpClient());
        
        static AuthenticationManager()
        {
            // Static initializers have already set IsLoggedIn to false, so this call returns at
            // its equality check without raising the event.
            OnLoginStatusChanged(false);
            CheckEnvironment();
            // Must come before CreateMetatronClient, which assigns and reads EncryptionService
            // when building the client.
            EncryptionService = new EncryptionService(new DeviceConfigProvider());
            CreateMetatronClient(Options.CurrentOptions);
            Options.OptionsChanged += CreateMetatronClient;
            SystemEvents.PowerModeChanged += OnPowerModeChanged;
        }

        public static EncryptionService EncryptionService { get; set; }
        public static bool IsLoggedIn { get; set; } = false;
        public static User User { get; private set; }

        /// <summary>
        /// Suspend stamps the offline time so OnLoginStatusChanged's two-hour check counts sleep
        /// time. Resume waits 2.5 seconds, then revalidates without offering registration.
        /// </summary>
        private static async void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            _logger.Debug("Power mode changed to {powerMode}", e.Mode);
            
            switch (e.Mode)
            {
                case PowerModes.Suspend:
                    _offlineDateTime = DateTime.Now;
                    break;
                case PowerModes.Resume:
                    await Task.Delay(2500);
                    await CheckDevice(false);
                    break;
            }
        }

        private static void CheckEnvironment()
        {
            // A missing or unparseable setting falls back to Production; parsing ignores case.
            if (!Enum.TryParse(ConfigurationManager.AppSettings["Environment"], true, out ConfigurationEnvironment env))
            {
                env = ConfigurationEnvironment.Production;
            }

            UserConfig currentConfig = ConfigUtils.LoadUserConfig();
            if (currentConfig.Environment == env)
            {
                return;
            }

            _logger.Trace("Environment has changed, deleting metatron configuration {old_environment} {environment}",
                currentConfig.Environment, env);
            // Stored configuration from another environment is discarded and the user is marked
            // logged out.
            ConfigUtils.CleanConfig();
            OnLoginStatusChanged(false);
        }

        private static Thread _keepAliveThread;
        public static event dLoginStatusChanged LoginStatusChanged;
        public static event dAblyStatusChanged AblyStatusChanged;

        private static async Task KeepAliveThread(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // 900000 ms is 15 minutes, and the sleep comes before the check, so the first
                // keep-alive check runs 15 minutes after the thread starts. A failed check is
                // logged and the loop carries on.
                Thread.Sleep(900000);
                try
                {
                    await CheckDevice(false);
                }
                catch(Exception e)
                {
                    _logger.Error(e);
                }
            }
        }

        public static void OnAblyStatusChanged(bool connected)
        {
            // Handlers run before IsAblyConnected is updated, so a handler reading the property
            // still sees the old value.
            AblyStatusChanged?.Invoke(connected);
            IsAblyConnected = connected;
            App.UpdateNotificationIconName();
        }

        public static bool IsAblyConnected { get; set; }


        private static DeviceVerification _deviceVerification = null;

        /// <summary>
        /// With registerOnFailure false this only revalidates the device. With true it may also ask
        /// for an update, choose an authentication type, authenticate and register. Any exception
        /// is logged, marks the user logged out and shows a notification.
        /// </summary>
        public static async Task CheckDevice(bool registerOnFailure)
        {
            try
            {
                if (registerOnFailure && Updater.UpdatePending)
                {
                    MessageBox.Show(Properties.Resources.ZENMEREX_Desktop_must_be_updated_before_you_can_login_Click_OK_to_restart_ZENMEREX_Desktop,
                                Properties.Resources.Application_Name, MessageBoxButton.OK);
                    Updater.Restart();
                }

                var deviceRegistrationResponse = await _deviceVerification.Validate();
                // A null response means the device is not valid, so the user is marked logged out
                // before any registration attempt.
                if (deviceRegistrationResponse == null)
                {
                    OnLoginStatusChanged(false);
                    if (registerOnFailure)
                    {
                        var authenticationType = await GetAuthenticationType();
                        // A null type from the selector ends the check quietly, leaving the user
                        // logged out.
                        if (authenticationType == null)
                        {
                            return;
                        }
                        // Adds AuthenticationType to every log event written until the method
                        // returns.
                        using var scope = NLog.ScopeContext.PushProperty("AuthenticationType", authenticationType);
                        var authentication = CreateAuthentication(authenticationType.Value);

                        _logger.Debug("Performing authentication");
                        var authenticationResult = await authentication.Authenticate();
                        // An error result becomes an exception, so the catch block below shows its
                        // message to the user.
                        if (authenticationResult.Status == AuthenticationResult.Result.Error)
                        {
                            throw new AuthenticationException(authenticationResult.Message);
                        }

                        _logger.Debug("Registering device");
                        deviceRegistrationResponse = await _deviceVerification.Register(authenticationResult.Token, authenticationResult.Type);

                    }
                }
                // If registration also returned null, nothing more happens and the status stays
                // logged out.
                if (deviceRegistrationResponse != null)
                {
                    // Tags all later log events in the process with the device id.
                    NLog.GlobalDiagnosticsContext.Set("DeviceId", deviceRegistrationResponse.Id);

                    MetatronClient.UpdateClientHeaders(null, deviceRegistrationResponse.Id);

                    User = await _deviceVerification.GetUserDetails(deviceRegistrationResponse.UserId);

                    // Toggles are fetched only on the first successful check of the process; later
                    // checks reuse them. A missing key leaves the alternative login disabled.
                    if(_toggles == null)
                    {
                        _toggles = await new CustomerApiRepository(MetatronClient).GetToggles();

                        Options.CurrentOptions.XeroLoginEnabled = _toggles.ContainsKey("fda_xero_login_enabled") && _toggles["fda_xero_login_enabled"];
                        Options.Save();
                    }
                    
                    MetatronClient.UpdateClientHeaders(null, deviceRegistrationResponse.Id);

                    OnLoginStatusChanged(true);
                    Logging.SetDatadogLoggingLevel(User);

                    // Started only once; later calls return at the null check.
                    CreateKeepaliveThread();
                }

            }
            catch (Exception e)
            {
                _logger.Warn(e);
                OnLoginStatusChanged(false);
                App.ShowNotification(string.Format(Properties.Resources.Authentication_Error___0_, e.Message));
            }
        }

        private static Dictionary<string, bool> _toggles;

        /// <summary>
        /// Runs on the UI thread because it may show a modal window. When the alternative login is
        /// toggled off or WebView2 is unavailable, Windows authentication is chosen without asking.
        /// </summary>
        private static async Task<AuthenticationType?> GetAuthenticationType()
        {
            return await App.UIDispatcher.InvokeAsync(() =>
            {
                if (!Options.CurrentOptions.XeroLoginEnabled || !Utility.WebView2Available())
                {
                    return AuthenticationType.Windows;
                }

                var loginTypeSelect = new UI.LoginTypeSelectorWindow();
                loginTypeSelect.ShowDialog();
                return loginTypeSelect.AuthenticationType;
            });
        }

        private static IAuthentication CreateAuthentication(AuthenticationType authenticationType)
        {
            // Any type other than Windows yields the alternative authentication; both use the
            // current proxy.
            if (authenticationType == AuthenticationType.Windows)
            {
                return new WindowsAuthentication(Options.CurrentOptions.GetProxy());
            }

            return new XeroAuthentication(Options.CurrentOptions.GetProxy());
        }

        private static void CreateKeepaliveThread()
        {
            // Nothing in this class clears _keepAliveThread, so one keep-alive thread runs per
            // process, even across logouts.
            if (_keepAliveThread != null)
            {
                return;
            }

            _keepAliveThread = new Thread(async () =>
            {
                await KeepAliveThread(CancellationToken.None);
            })
            { IsBackground = true };
            _keepAliveThread.Start();
        }

        /// <summary>
        /// True until the first login, and set again by Logout, so the next login reports a first
        /// connection.
        /// </summary>
        private static bool _initialConnection = true;
        private static DateTime? _offlineDateTime = null;

        /// <summary>
        /// A drop from logged in stamps the offline time. On login, more than two hours offline
        /// forces firstConnection to true. For example, 2.5 hours offline gives true, while 30
        /// minutes gives whatever _initialConnection held.
        /// </summary>
        private static void OnLoginStatusChanged(bool newValue)
        {
            // Repeated values are ignored, so the event fires only on real changes.
            if (newValue == IsLoggedIn)
            {
                return;
            }

            var firstConnection = _initialConnection;
            if (IsLoggedIn)
            {
                if (!newValue)
                {
                    _offlineDateTime = DateTime.Now;
                }
            }
            else
            {
                if (newValue)
                {
                    if (_offlineDateTime != null)
                    {
                        var timeOffline = DateTime.Now - _offlineDateTime.GetValueOrDefault();

                        if (timeOffline > TimeSpan.FromHours(2))
                        {
                            firstConnection = true;
                        }
                    }

                    _initialConnection = false;
                }
            }

            IsLoggedIn = newValue;


            // Handlers run synchronously on the UI dispatcher; the Tasks they return are not
            // awaited.
            App.UIDispatcher.Invoke(delegate
            {
                LoginStatusChanged?.Invoke(newValue, firstConnection);
                App.UpdateNotificationIconName();
            });
        }

        public static HttpClient CreateHttpClient(Options options)
        {
            var httpClient = new HttpClient();
            var proxy = options.GetProxy();
            // Without a proxy the plain client is kept. Otherwise it is disposed and replaced by
            // one whose handler uses the proxy.
            if (proxy == null)
            {
                return httpClient;
            }
            
            httpClient.Dispose();
            httpClient = new HttpClient(new HttpClientHandler()
            {
                Proxy = proxy
            });
            return httpClient;
        }

        private static void CreateMetatronClient(Options options)
        {
            MetatronClient = new MetatronClient(CreateHttpClient(options))
            {
                EncryptionService = EncryptionService
            };
            // A registered device's header carries over to the new client.
            MetatronClient.UpdateClientHeaders(null, EncryptionService.ApiDeviceId);
            // Rebuilt here so device checks use the client built from the latest options.
            _deviceVerification = new DeviceVerification(MetatronClient);
        }

        public static void Logout()
        {
            // Stored device config is cleared and options saved before the realtime connection is
            // closed and the logged-out status is raised.
            EncryptionService.CleanUpConfig();
            Options.Save();

            Realtime.Ably.Disconnect();
            OnLoginStatusChanged(false);

            // Reset after the status change, so the logout event itself carries the earlier
            // firstConnection value.
            _initialConnection = true;
        }

        /// <summary>
        /// Returns true at once when logged in. Otherwise it waits, with no timeout, for the next
        /// login.
        /// </summary>
        public static async Task<bool> WaitForConnection()
        {
            if (IsLoggedIn)
            {
                return true;
            }

            // Completes on the next change to logged-in. A login between the IsLoggedIn check and
            // the subscription is caught by the second check after subscribing.
            var loggedIn = new TaskCompletionSource<bool>();
            Task OnLoggedIn(bool newLoggedIn, bool firstConnection)
            {
                if (newLoggedIn)
                {
                    // The handler is removed in finally, but only after the awaited task has
                    // resumed, so a later login may call this again.
                    loggedIn.TrySetResult(true);
                }

                return Task.CompletedTask;
            }

            LoginStatusChanged += OnLoggedIn;
            if (IsLoggedIn)
            {
                loggedIn.TrySetResult(true);
            }

            try
            {
                await loggedIn.Task;

                // Only TrySetResult(true) completes this source, so once the await returns, the
                // result is always true.
                return loggedIn.Task is {IsCompleted: true } and { Result: true };
            }
            finally
            {
                LoginStatusChanged -= OnLoggedIn;
            }
        }
    }
}
