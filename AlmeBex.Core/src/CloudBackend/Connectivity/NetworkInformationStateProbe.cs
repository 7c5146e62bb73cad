using System.Net.NetworkInformation;

namespace AlmeBex.Core.CloudBackend.Connectivity;

/// <summary>
/// The host's own answer: online while any network interface is up. It has no event source of its
/// own; DefaultConnectivity re-asks it on the OS availability event.
/// </summary>
public sealed class NetworkInformationStateProbe : INetworkStateProbe
{
    public bool IsOnline => NetworkInterface.GetIsNetworkAvailable();

    public event EventHandler<bool>? Changed { add { } remove { } }
}
