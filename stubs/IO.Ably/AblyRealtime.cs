// Plain stand-in for the Ably realtime client library, which no registry here serves, written from
// the desktop's Realtime/Ably.cs alone. There is no Ably service behind it: Connect asks the
// AuthCallback for a token and reports Connecting, then Connected with the token's client id, or
// Failed when no token comes; nothing is ever received on a channel.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using IO.Ably.Realtime;
using IO.Ably.Transport;

namespace IO.Ably
{
    public class ClientOptions
    {
        public bool AutoConnect { get; set; } = true;
        public Func<TokenParams, Task<object?>>? AuthCallback { get; set; }
        public ITransportFactory? TransportFactory { get; set; }
    }

    public class TokenParams
    {
    }

    public class TokenDetails
    {
        public string? ClientId { get; set; }
        public Capability? Capability { get; set; }
        public string? KeyName { get; set; }
        public string? Token { get; set; }
        public DateTimeOffset Expires { get; set; }
        public DateTimeOffset Issued { get; set; }
    }

    /// <summary>
    /// A token's capability: a JSON object naming each resource (channel) and its operations.
    /// </summary>
    public class Capability
    {
        public Capability(string json)
        {
            using var document = JsonDocument.Parse(json);
            Resources = document.RootElement.EnumerateObject().Select(p => new CapabilityResource(p.Name)).ToList();
        }

        public List<CapabilityResource> Resources { get; }
    }

    public class CapabilityResource
    {
        public CapabilityResource(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class Message
    {
        public string? Id { get; set; }
        public object? Data { get; set; }
    }

    public class AblyRealtime : IDisposable
    {
        private readonly ClientOptions _options;

        public AblyRealtime(ClientOptions options)
        {
            _options = options;
            if (options.AutoConnect)
                Connect();
        }

        public Connection Connection { get; } = new();
        public RealtimeChannels Channels { get; } = new();
        public string? ClientId { get; private set; }

        public void Connect()
        {
            _ = ConnectAsync();
        }

        private async Task ConnectAsync()
        {
            Connection.Change(ConnectionState.Connecting, null);
            object? token = null;
            string? reason = "No token received";
            try
            {
                if (_options.AuthCallback != null)
                    token = await _options.AuthCallback(new TokenParams());
            }
            catch (Exception e)
            {
                reason = e.Message;
            }

            if (token is TokenDetails { Token.Length: > 0 } details)
            {
                ClientId = details.ClientId;
                Connection.Change(ConnectionState.Connected, null);
            }
            else
            {
                Connection.Change(ConnectionState.Failed, reason);
            }
        }

        public void Dispose()
        {
            Connection.Change(ConnectionState.Closed, null);
        }
    }
}
