// Part of the plain stand-in for the Ably realtime client (see AblyRealtime.cs): the transport that
// a client may be given. With no Ably service to reach, the stand-in never opens one.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace IO.Ably.Transport
{
    public interface ITransportFactory
    {
        ITransport CreateTransport();
    }

    public interface ITransport : IDisposable
    {
        Task ConnectAsync(Uri uri, CancellationToken cancellationToken);
    }
}
