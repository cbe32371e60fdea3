/*
 * Keeps one shared Ably realtime client connected while the user is logged in, joins the channel
 * named in its token, and passes incoming messages to DocumentManager as document activity.
 * Initialize subscribes to login changes, which trigger Connect; Connect builds a client whose
 * Auth callback fetches a token through MetatronClient and records the channel name as a side
 * effect. ConnectionStateChanged reports each state to AuthenticationManager, rebuilds the client
 * after repeated disconnections or a failure, and enters the channel once connected. All state
 * sits in static fields shared by these handlers.
 */
using System.Dynamic;
using System.Threading;
using DaltaNex.Util.Json;
using IO.Ably;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace ZenviRix.Realtime;

using System;
using System.Collections.Generic;
using System.Net;
using AuthenticationManager = ZenviRix.AuthenticationManager;
using System.Threading.Tasks;

using IO.Ably.Realtime;
using IO.Ably.Transport;
using System.Linq;

using ZenviRix.Auth;
using ZenviRix.Misc;

using DaltaNex.Model;

public class Ably
{
    /// <summary>
    /// Taken only by Disconnect, around disposing and clearing the client.
    /// </summary>
    private static readonly object _ablyLock = new object();
    private static readonly SemaphoreSlim _connectLock = new SemaphoreSlim(1, 1);
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

    private static AblyRealtime _client;
    /// <summary>
    /// Set by Auth from the token's first capability resource; while empty, ConnectionStateChanged
    /// does not join any channel.
    /// </summary>
    private static string _channelName;
    /// <summary>
    /// Counts Disconnected events since the last Connected, which resets it to zero.
    /// </summary>
    private static int _reconnectAttempts;

    public static void Initialize()
    {
        AuthenticationManager.LoginStatusChanged += OnLoginStatusChanged;
    }

    private static Task OnLoginStatusChanged(bool loggedin, bool firstConnection)
    {
        // A resumable connection is left for Ably to resume on its own; the pattern is false when
        // _client is null, so a login with no client always builds one.
        if (!loggedin || _client is { Connection.ConnectionResumable: true })
        {
            return Task.CompletedTask;
        }

        return Connect(true);
    }

    private static async Task Connect(bool recreate = false)
    {
        // A zero wait rather than lock: a Connect already in progress makes this call return at
        // once instead of queueing a second client rebuild. A semaphore, unlike a monitor, may be
        // released from the thread the await below resumes on.
        if (!_connectLock.Wait(0))
        {
            return;
        }
        
        try
        {
            // A null ClientId means no token has been assigned yet, so the client is rebuilt;
            // Disconnect disposes the old one first.
            if (_client == null || recreate || _client.ClientId == null)
            {
                Disconnect();

                // AutoConnect off keeps the client idle until WaitForConnection below completes
                // and Connect is called explicitly.
                var options = new ClientOptions { AutoConnect = false };
                options.AuthCallback = Auth;

                var proxy = Options.CurrentOptions.GetProxy();
                if (proxy != null)
                {
                    _logger.Debug("Using proxy {uri}", proxy.Address);
                    options.TransportFactory = new ProxyWebSocketTransport.TransportFactory(proxy);
                }

                _client = new AblyRealtime(options);
                _client.Connection.ConnectionStateChanged += ConnectionStateChanged;
            }

            await AuthenticationManager.WaitForConnection();
            
            _client.Connect();
        }
        catch (Exception e)
        {
            _logger.Error(e, "Ably connection error");
        }
        finally
        {
            _connectLock.Release();
        }
    }

    public static void Disconnect()
    {
        lock (_ablyLock)
        {
            _client?.Dispose();
            _client = null;
        }
    }

    private static async void ConnectionStateChanged(object sender, ConnectionStateChange e)
    {
        // Ignores events that arrive after Disconnect has cleared the client.
        if (_client == null)
        {
            return;
        }
        
        if (e.Current == ConnectionState.Failed)
            _logger.Warn("Ably connection state = {state}, previous = {previous}, reason = {reason}", e.Current, e.Previous, e.Reason);
        else
            _logger.Debug("Ably connection state = {state}, previous = {previous}, reason = {reason}", e.Current, e.Previous, e.Reason);
        
        AuthenticationManager.OnAblyStatusChanged(e.Current == ConnectionState.Connected);
        switch (e.Current)
        {
            case ConnectionState.Disconnected:
                _reconnectAttempts++;
                // Attempts one to ten pass silently; from the eleventh on, each further
                // Disconnected waits 30 seconds and rebuilds, since only Connected resets the
                // count.
                if (_reconnectAttempts > 10)
                {
                    _logger.Warn("Ably connection failed after 10 attempts, restarting");
                    await Task.Delay(TimeSpan.FromSeconds(30));
                    
                    await Connect(true);
                }
                break;
            case ConnectionState.Connected:
                _reconnectAttempts = 0;
                break;
            case ConnectionState.Failed:
                // A Failed state always waits 60 seconds and rebuilds; if another Connect is
                // running then, this one returns at once.
                await Task.Delay(TimeSpan.FromSeconds(60));
                await Connect(true);
                break;
        }
        
        // Joins only once per client: any existing channel, a missing name or a state other than
        // Connected skips it.
        if (string.IsNullOrEmpty(_channelName) || _client.Channels.Any() ||
            _client.Connection.State != ConnectionState.Connected)
            return;

        _logger.Info("Entering Ably channel {channelName}", _channelName);
        var channel = _client.Channels.Get(_channelName);
        channel.Presence.Enter(null);
        // Only messages whose name equals this client's id reach OnMessage.
        channel.Subscribe(_client.ClientId, OnMessage);
    }

    private static async void OnMessage(Message message)
    {
        // Null messages and any payload that is not a JSON object are dropped.
        if (message?.Data is not JObject json)
        {
            return;
        }

        _logger.Info("Message received from ably {json}", json.ToString());

        try
        {
            var activity = json.ToObject<DocumentActivity>();
            if (activity == null)
            {
                _logger.Warn("Failed to deserialize document activity {json}", json.ToString());
                return;
            }

            // Tags every log line written during NotifyCheckin with the Ably message id until the
            // scope is disposed.
            using (ScopeContext.PushProperty("ably_message_id", message.Id))
            {
                await DocumentManager.NotifyCheckin(activity);
            }
        }
        catch (Exception e)
        {
            // An async void handler must not let an exception escape, or the process ends.
            _logger.Error(e, "Error handling Ably message {json}", json.ToString());
        }
    }
    
    /// <summary>
    /// Token callback for the client; any failure, including a null token turned into an exception,
    /// is logged and answered with null instead of thrown.
    /// </summary>
    private static async Task<object> Auth(TokenParams arg)
    {
        try
        {
            _logger.Debug("Waiting for connection to perform token request");
            await AuthenticationManager.WaitForConnection();
            
            _logger.Debug("Performing Ably token request");
            var token = await GetToken();
            if (token == null)
            {
                throw new Exception("Received null Ably token");
            }

            if (token.Capability != null)
            {
                // Only the first resource names the channel; other resources are ignored.
                var resource = token.Capability.Resources.FirstOrDefault();
                if (resource != null)
                {
                    _channelName = resource.Name;
                }
            }
            
            _logger.Debug("Received token for {clientId}, expires {expires}", token.ClientId, token.Expires);

            return token;
        }
        catch (Exception e)
        {
            _logger.Warn(e, "Ably token request failed...");
        }

        return null;
    }

    private static async Task<TokenDetails> GetToken()
    {
        dynamic body = new ExpandoObject();
        body.convert_token_request = true;
        // Posts convert_token_request = true to the integration/ably "token" action.
        var result = await AuthenticationManager.MetatronClient.GetCustomActionAsync("integration/ably", "token", body);
        var data = JsonConvertUtil.JsonToModel<DaltaNex.Repository.Api.ApiResponseData<Dictionary<string, object>>>(result);

        // Requires all six keys; a missing one throws KeyNotFoundException, which Auth catches.
        // Expires and issued are Unix milliseconds, and the casts succeed only when the values are
        // boxed longs.
        return new TokenDetails
        {
            ClientId = data.Data["clientId"].ToString(),
            Capability = new Capability(data.Data["capability"].ToString()),
            KeyName = data.Data["keyName"].ToString(),
            Token = data.Data["token"].ToString(),
            Expires = DateTimeOffset.FromUnixTimeMilliseconds((long)data.Data["expires"]),
            Issued = DateTimeOffset.FromUnixTimeMilliseconds((long)data.Data["issued"])
        };
    }
}
