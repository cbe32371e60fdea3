/*
 * Lets the Ably realtime client connect its WebSocket through a proxy: the factory holds one
 * WebProxy, and each transport it creates sets it on a ClientWebSocket of its own.
 */
using System;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using IO.Ably.Transport;

namespace ZenviRix.Auth;

/// <summary>
/// The realtime client's WebSocket transport, connecting through the options' proxy.
/// </summary>
public class ProxyWebSocketTransport : ITransport
{
    private readonly ClientWebSocket _socket = new();

    private ProxyWebSocketTransport(WebProxy proxy)
    {
        // This is set before any connect, since a ClientWebSocket's options can't change once it
        // has started.
        _socket.Options.Proxy = proxy;
    }

    public Task ConnectAsync(Uri uri, CancellationToken cancellationToken) => _socket.ConnectAsync(uri, cancellationToken);

    public void Dispose() => _socket.Dispose();

    public class TransportFactory : ITransportFactory
    {
        private readonly WebProxy _proxy;

        public TransportFactory(WebProxy proxy)
        {
            _proxy = proxy;
        }

        public ITransport CreateTransport() => new ProxyWebSocketTransport(_proxy);
    }
}
