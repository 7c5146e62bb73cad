namespace AlmeBex.Core.CloudBackend.Connectivity;

/// <summary>Online/offline flag with a change event (true = online).</summary>
public interface IConnectivity
{
    bool IsOnline { get; }
    bool IsOffline => !IsOnline;
    event EventHandler<bool>? Changed;
}

/// <summary>Answers whether the network is reachable; raises Changed when it learns of a change.</summary>
public interface INetworkStateProbe
{
    bool IsOnline { get; }
    event EventHandler<bool>? Changed;
}
