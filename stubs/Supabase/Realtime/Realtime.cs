// Stands in for Supabase.Realtime (realtime-csharp): a connected socket whose channels subscribe and never receive a change.
using System.Text.Json;
using Supabase.Postgrest.Models;
using Supabase.Realtime.Interfaces;
using Supabase.Realtime.PostgresChanges;

namespace Supabase.Realtime
{
    public static class Constants
    {
        public enum EventType { Insert, Update, Delete, PostgresChanges, Broadcast, Presence, Unknown }

        public enum SocketState { Open, Close, Reconnect, Error }
    }

    public class ChannelOptions
    {
        public bool IsPrivate { get; set; }
    }

    public static class RealtimeTableBindings
    {
        public static PostgresChangesOptions PostgresBinding(string schema, string table) => new(schema, table);
    }

    public class RealtimeSocket : IRealtimeSocket
    {
        public bool IsConnected { get; internal set; } = true;
    }

    public class RealtimeChannel(string topic) : IRealtimeChannel
    {
        private readonly List<PostgresChangesOptions> _bindings = [];
        private readonly List<(PostgresChangesOptions.ListenType, IRealtimeChannel.PostgresChangesHandler)> _handlers = [];

        public string Topic { get; } = topic;
        public bool IsJoined { get; private set; }

        public RealtimeChannel Register(PostgresChangesOptions postgresChangesOptions)
        {
            _bindings.Add(postgresChangesOptions);
            return this;
        }

        public void AddPostgresChangeHandler(PostgresChangesOptions.ListenType listenType, IRealtimeChannel.PostgresChangesHandler postgresChangeHandler) =>
            _handlers.Add((listenType, postgresChangeHandler));

        public void RemovePostgresChangeHandler(PostgresChangesOptions.ListenType listenType, IRealtimeChannel.PostgresChangesHandler postgresChangeHandler) =>
            _handlers.Remove((listenType, postgresChangeHandler));

        public Task<RealtimeChannel> Subscribe(int timeoutMs = 10000)
        {
            // The channel joins at once with no server reply, so timeoutMs is ignored and this
            // never throws; realtime-csharp waits for the reply and fails on timeout.
            IsJoined = true;
            return Task.FromResult(this);
        }

    }

    public class Client : IRealtimeClient<RealtimeSocket, RealtimeChannel>
    {
        private readonly Dictionary<string, RealtimeChannel> _channels = [];
        private readonly List<IRealtimeClient<RealtimeSocket, RealtimeChannel>.SocketStateEventHandler> _handlers = [];

        /// <summary>
        /// Socket is set and connected from construction, so IsConnected is true before
        /// ConnectAsync; realtime-csharp leaves Socket null until ConnectAsync creates it.
        /// </summary>
        public RealtimeSocket? Socket { get; private set; } = new();

        public Task<IRealtimeClient<RealtimeSocket, RealtimeChannel>> ConnectAsync()
        {
            Socket ??= new RealtimeSocket();
            // Open is raised at once with no websocket opened; realtime-csharp raises it only once
            // the connection is made.
            Notify(Constants.SocketState.Open);
            return Task.FromResult<IRealtimeClient<RealtimeSocket, RealtimeChannel>>(this);
        }

        public RealtimeChannel Channel(string channelName)
        {
            lock (_channels)
            {
                // The topic is the bare channel name, while realtime-csharp prefixes it with
                // "realtime:".
                if (!_channels.TryGetValue(channelName, out var channel)) _channels[channelName] = channel = new RealtimeChannel(channelName);
                return channel;
            }
        }

        public void Remove(RealtimeChannel channel)
        {
            // The channel is only forgotten, not unsubscribed, so its IsJoined stays true;
            // realtime-csharp unsubscribes a joined channel before removing it.
            lock (_channels) _channels.Remove(channel.Topic);
        }

        public async Task<RealtimeChannel> ChannelAsync(string channelName, PostgresChangesOptions binding,
            IRealtimeClient<RealtimeSocket, RealtimeChannel>? client = null, ChannelOptions? options = null) =>
            await Channel(channelName).Register(binding).Subscribe();

        public void AddPostgresChangesHandler(PostgresChangesOptions.ListenType listenType, PostgresChangesOptions options,
            IRealtimeChannel.PostgresChangesHandler handler, string channelName) =>
            Channel(channelName).Register(options).AddPostgresChangeHandler(listenType, handler);

        /// <summary>
        /// The token is dropped; realtime-csharp keeps it and passes it on to joined channels.
        /// </summary>
        public void SetAuth(string jwt)
        {
        }

        public void Disconnect(int code = 1000, string reason = "Programmatic Disconnect")
        {
            // code and reason go unused, as no connection is closed with them.
            Socket = null;
            Notify(Constants.SocketState.Close);
        }

        public void AddStateChangedHandler(IRealtimeClient<RealtimeSocket, RealtimeChannel>.SocketStateEventHandler handler)
        {
            lock (_handlers) _handlers.Add(handler);
        }

        public void RemoveStateChangedHandler(IRealtimeClient<RealtimeSocket, RealtimeChannel>.SocketStateEventHandler handler)
        {
            lock (_handlers) _handlers.Remove(handler);
        }

        private void Notify(Constants.SocketState state)
        {
            IRealtimeClient<RealtimeSocket, RealtimeChannel>.SocketStateEventHandler[] handlers;
            lock (_handlers) handlers = [.. _handlers];
            foreach (var handler in handlers) handler(this, state);
        }
    }
}

namespace Supabase.Realtime.Interfaces
{
    public interface IRealtimeSocket
    {
        bool IsConnected { get; }
    }

    public interface IRealtimeChannel
    {
        delegate void PostgresChangesHandler(IRealtimeChannel sender, PostgresChangesResponse change);

        string Topic { get; }
        bool IsJoined { get; }
    }

    public interface IRealtimeClient<TSocket, TChannel> where TSocket : IRealtimeSocket where TChannel : IRealtimeChannel
    {
        delegate void SocketStateEventHandler(IRealtimeClient<TSocket, TChannel> sender, Constants.SocketState state);

        TSocket? Socket { get; }
        TChannel Channel(string channelName);
        void SetAuth(string jwt);
        void Disconnect(int code = 1000, string reason = "Programmatic Disconnect");
        void AddStateChangedHandler(SocketStateEventHandler handler);
        void RemoveStateChangedHandler(SocketStateEventHandler handler);
    }
}

namespace Supabase.Realtime.PostgresChanges
{
    public class PostgresChangesOptions(string schema, string? table = null, PostgresChangesOptions.ListenType eventType = PostgresChangesOptions.ListenType.All,
        string? filter = null, Dictionary<string, string>? parameters = null)
    {
        public enum ListenType { All, Inserts, Updates, Deletes }

        public string Schema { get; } = schema;
        public string? Table { get; } = table;
        public ListenType Event { get; } = eventType;
        public string? Filter { get; } = filter;
        public Dictionary<string, string>? Parameters { get; } = parameters;
    }

    public class PostgresChangesData
    {
        public Constants.EventType Type { get; set; }
        public string? Schema { get; set; }
        public string? Table { get; set; }
        public Dictionary<string, object?>? Record { get; set; }
        public Dictionary<string, object?>? OldRecord { get; set; }
    }

    public class PostgresChangesPayload
    {
        public PostgresChangesData? Data { get; set; }
    }

    /// <summary>One change event; its records read into row classes through their [Column] names.</summary>
    public class PostgresChangesResponse
    {
        public PostgresChangesPayload? Payload { get; set; }

        public Constants.EventType Event => Payload?.Data?.Type ?? Constants.EventType.Unknown;

        public Constants.EventType EventType => Event;

        public T? Model<T>() where T : BaseModel, new() => Read<T>(Payload?.Data?.Record);

        public T? OldModel<T>() where T : BaseModel, new() => Read<T>(Payload?.Data?.OldRecord);

        private static T? Read<T>(Dictionary<string, object?>? record) =>
            record is null ? default : JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(record), Postgrest.ModelInfo.Json);
    }
}

namespace Supabase.Realtime.Socket
{
    /// <summary>A message on the socket; the stand-in socket sends none.</summary>
    public class SocketResponse
    {
    }
}
