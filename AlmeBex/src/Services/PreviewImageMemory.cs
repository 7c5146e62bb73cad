using Microsoft.Extensions.Logging;

namespace AlmeBex.Services;

/// <summary>
/// Frees the memory held by regenerable preview page images while the app lives in the
/// background, and restores them when the user returns (navigation reloads each
/// preview on subsequent show). iOS gives a backgrounded app modest headroom; a held
/// preview image (a decoded page at up to ~28 MB) made background-heavy sessions —
/// notably a major SPA page caching two per-book previews — the ones it jetsam-killed.
/// Capture snapshots (<see cref="ReportCaptureLayout"/>) are deliberately exempt:
/// they lift onto a detached tree and are never walked, so they survive a release and
/// the print/share request already in flight completes.
/// </summary>
internal static class PreviewImageMemory
{
    private static readonly object Gate = new();
    /// <summary>
    /// Weak references, so registering never keeps a host alive.
    /// </summary>
    private static readonly List<WeakReference<IReleasablePreviewHost>> Hosts = new();
    private static bool _released;
    private static ILogger? _logger;

    /// <summary>True while preview images are released — the state to restore on the way back.</summary>
    public static bool HasReleased => _released;

    /// <summary>Track a host until the app shuts down; a mounted report must see background/restore.</summary>
    public static void Register(IReleasablePreviewHost host)
    {
        ArgumentNullException.ThrowIfNull(host);
        lock (Gate)
        {
            // Collected hosts are pruned on each registration. A host already tracked, by
            // reference identity, is not added twice.
            Hosts.RemoveAll(reference => !reference.TryGetTarget(out _));
            if (!Hosts.Any(reference => reference.TryGetTarget(out var tracked) && ReferenceEquals(tracked, host)))
                Hosts.Add(new WeakReference<IReleasablePreviewHost>(host));
        }
    }

    /// <summary>
    /// Drop every live host's presented image.
    /// </summary>
    public static void Release()
    {
        lock (Gate)
        {
            // The flag is set before any host runs its release, because queued actions run later
            // on the UI thread.
            _released = true;
            foreach (var host in LiveHosts())
                OnUiThread(() => host.ReleasePreviewImage());
        }
    }

    /// <summary>Re-present every host's image after a <see cref="Release"/>.</summary>
    public static void Restore()
    {
        try
        {
            foreach (var host in DrainLiveHosts())
                OnUiThread(() => host.RestorePreviewImage());
        }
        finally
        {
            // The flag clears even when a restore throws.
            lock (Gate)
                _released = false;
        }
    }

    private static void OnUiThread(Action action)
    {
        var dispatcher = MainWindow.Instance?.DispatcherQueue;
        // With no dispatcher, or already on the UI thread, the action runs inline and its
        // exceptions reach the caller. Only queued actions are caught and logged.
        if (dispatcher is null || dispatcher.HasThreadAccess)
        {
            action();
            return;
        }
        if (!dispatcher.TryEnqueue(() =>
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Warn("Releasing a preview image failed", ex);
            }
        }))
        {
            Warn("Releasing a preview image could not be queued", new InvalidOperationException("UI dispatcher queue is shut down."));
        }
    }

    /// <summary>Hosts still alive; call under <c>Gate</c>.</summary>
    private static List<IReleasablePreviewHost> LiveHosts()
    {
        var live = new List<IReleasablePreviewHost>();
        foreach (var reference in Hosts)
            if (reference.TryGetTarget(out var host))
                live.Add(host);
        return live;
    }

    /// <summary>The hosts still alive, taken under the lock so they can be restored outside it.</summary>
    private static List<IReleasablePreviewHost> DrainLiveHosts()
    {
        lock (Gate)
            return LiveHosts();
    }

    private static void Warn(string message, Exception ex) =>
        (_logger ??= SerilogLoggerFactory.CreateLogger(typeof(PreviewImageMemory))).LogWarning(ex, "{Message}", message);
}
