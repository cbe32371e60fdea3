// Part of the plain stand-in for the Ably realtime client (see AblyRealtime.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace IO.Ably.Realtime
{
    public enum ConnectionState
    {
        Initialized,
        Connecting,
        Connected,
        Disconnected,
        Suspended,
        Closing,
        Closed,
        Failed
    }

    public class ConnectionStateChange
    {
        public ConnectionStateChange(ConnectionState previous, ConnectionState current, string? reason)
        {
            Previous = previous;
            Current = current;
            Reason = reason;
        }

        public ConnectionState Previous { get; }
        public ConnectionState Current { get; }
        public string? Reason { get; }
    }

    public class Connection
    {
        public ConnectionState State { get; private set; } = ConnectionState.Initialized;

        /// <summary>
        /// A live connection needs no new client.
        /// </summary>
        public bool ConnectionResumable => State == ConnectionState.Connected;

        public event EventHandler<ConnectionStateChange>? ConnectionStateChanged;

        internal void Change(ConnectionState state, string? reason)
        {
            var previous = State;
            State = state;
            ConnectionStateChanged?.Invoke(this, new ConnectionStateChange(previous, state, reason));
        }
    }

    public class RealtimeChannels : IEnumerable<RealtimeChannel>
    {
        private readonly ConcurrentDictionary<string, RealtimeChannel> _channels = new();

        public RealtimeChannel Get(string name) => _channels.GetOrAdd(name, _ => new RealtimeChannel());

        public IEnumerator<RealtimeChannel> GetEnumerator() => _channels.Values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class RealtimeChannel
    {
        private readonly ConcurrentDictionary<string, Action<Message>> _subscriptions = new();

        public Presence Presence { get; } = new();

        /// <summary>
        /// Messages of that name would go to the handler; with no service, none arrive.
        /// </summary>
        public void Subscribe(string name, Action<Message> handler) => _subscriptions[name] = handler;
    }

    public class Presence
    {
        /// <summary>
        /// With no service there is no one to announce the client's presence to.
        /// </summary>
        public void Enter(object? data)
        {
        }
    }
}
