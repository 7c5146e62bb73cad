using System.Net.NetworkInformation;
using Microsoft.Extensions.Logging;

namespace AlmeBex.Core.CloudBackend.Connectivity;

/// <summary>
/// Event-driven online/offline flag: true when the host reports an up network interface, updated live by the
/// OS network-availability event and by the <see cref="INetworkStateProbe"/>.
/// </summary>
public sealed class DefaultConnectivity : IDisposable, IConnectivity
{
    private readonly Microsoft.Extensions.Logging.ILogger<DefaultConnectivity> logger;
    private readonly INetworkStateProbe probe;
    /// <summary>
    /// Volatile because the startup task and OS or probe event threads write this flag while other
    /// threads read IsOnline.
    /// </summary>
    private volatile bool isOnline;
    private EventHandler<bool>? changed;

    public DefaultConnectivity(Microsoft.Extensions.Logging.ILogger<DefaultConnectivity> logger,
        INetworkStateProbe? probe = null)
    {
        this.logger = logger;
        this.probe = probe ?? new NetworkInformationStateProbe();
        // Initial check is non-blocking: assume online until the probe resolves off this thread.
        // The OS network-availability handler re-evaluates on every availability change.
        this.isOnline = true;
        // This write bypasses SetOnline, so the initial probe result raises no Changed event and
        // is not logged. A result that arrives late can overwrite a value that an earlier event
        // has already set.
        _ = System.Threading.Tasks.Task.Run(() => this.isOnline = this.probe.IsOnline);
        this.probe.Changed += this.OnProbeChanged;
        NetworkChange.NetworkAvailabilityChanged += this.OnNetworkAvailabilityChanged;
    }

    public bool IsOnline => this.isOnline;

    public event EventHandler<bool>? Changed
    {
        add => this.changed += value;
        remove => this.changed -= value;
    }

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        // The availability flag in the event args is not used; the probe is queried again instead.
        this.SetOnline(this.probe.IsOnline);
    }

    private void OnProbeChanged(object? sender, bool online)
    {
        this.SetOnline(online);
    }

    private void SetOnline(bool online)
    {
        // Returning early when the value is unchanged means subscribers see only real transitions.
        if (this.isOnline == online)
        {
            return;
        }

        this.isOnline = online;
        this.logger.LogInformation("Connectivity changed (online={Online})", online);
        // Handlers run on whichever thread raised the OS or probe event.
        this.changed?.Invoke(this, online);
    }

    /// <summary>
    /// NetworkChange is a static event, so unless this handler is removed, it keeps the instance
    /// alive.
    /// </summary>
    public void Dispose()
    {
        NetworkChange.NetworkAvailabilityChanged -= this.OnNetworkAvailabilityChanged;
        this.probe.Changed -= this.OnProbeChanged;
    }
}
