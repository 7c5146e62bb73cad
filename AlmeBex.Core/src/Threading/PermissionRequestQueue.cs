namespace AlmeBex.Core.Threading;

/// <summary>Serializes permission requests and stops at the first denial.</summary>
public sealed class PermissionRequestQueue
{
    /// <summary>Start-to-completion latency beyond which completion is treated as stale, not consent via focus timing.</summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(5);

    private readonly object gate = new();
    private readonly List<PendingRequest> actions = [];
    private readonly Func<string, bool> isGranted;
    private readonly Func<string, bool> launch;
    private readonly TimeProvider time;

    public PermissionRequestQueue(
        Func<string, bool> isGranted,
        Func<string, bool> launch,
        TimeProvider? time = null)
    {
        ArgumentNullException.ThrowIfNull(isGranted);
        ArgumentNullException.ThrowIfNull(launch);
        this.isGranted = isGranted;
        this.launch = launch;
        this.time = time ?? TimeProvider.System;
    }

    public int Pending { get { lock (gate) return actions.Count; } }

    public void Complete(IReadOnlyList<string> permissions, bool granted)
    {
        ArgumentNullException.ThrowIfNull(permissions);
        lock (gate)
        {
            // With nothing queued, a grant or denial has nothing to resolve or advance.
            if (actions.Count == 0)
                return;
            // A denial resolves every queued request false and stops. A grant resolves every queued request for each named
            // permission, matched ignoring case, and re-reads the real state through isGranted
            // instead of assuming true.
            if (!granted)
            {
                foreach (var a in actions)
                    a.Result.TrySetResult(false);
                actions.Clear();
                return;
            }
            foreach (var p in permissions)
                for (var i = actions.Count - 1; i >= 0; i--)
                    if (string.Equals(actions[i].Permission, p, StringComparison.OrdinalIgnoreCase))
                    {
                        actions[i].Result.TrySetResult(isGranted(actions[i].Permission));
                        actions.RemoveAt(i);
                    }
            // The next request is prompted only if the head has no start stamp or started less
            // than StaleAfter ago.
            if (actions.Count > 0 && (actions[0].StartedAt is not { } started || time.GetUtcNow() - started < StaleAfter))
                NotifyCurrent();
        }
    }

    private void NotifyCurrent()
    {
        // Requests already granted resolve true without showing a prompt.
        while (actions.Count > 0 && isGranted(actions[0].Permission))
        {
            actions[0].Result.TrySetResult(true);
            actions.RemoveAt(0);
        }

        // A request whose launch returns false is dropped, and the next one is tried.
        while (actions.Count > 0 && !launch(actions[0].Permission))
        {
            actions[0].Result.TrySetResult(false);
            actions.RemoveAt(0);
        }
    }

    private sealed class PendingRequest
    {
        public PendingRequest(string permission) => Permission = permission;
        public string Permission { get; }
        /// <summary>
        /// TrySetResult runs inside the lock, so continuations are pushed off this thread rather
        /// than run inline while gate is held.
        /// </summary>
        public TaskCompletionSource<bool> Result { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public DateTimeOffset? StartedAt { get; set; }
    }
}
