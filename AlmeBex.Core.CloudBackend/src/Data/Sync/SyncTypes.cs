namespace AlmeBex.Core.CloudBackend.Data.Sync;

/// <summary>A queue of writes made offline, pushed to the server when the device is back online.</summary>
public interface IOfflineOutbox
{
    /// <summary>Pushes what can be pushed now; returns how many entries were sent.</summary>
    Task<int> DrainAsync(CancellationToken ct = default);
}

/// <summary>How an outbox entry changes its table (an added row).</summary>
public enum OfflineMethod
{
    Add,
}

/// <summary>Keeps the local mirror in step with the cloud and drains the offline outboxes.</summary>
public interface ISyncEngine
{
    SyncStatus Status { get; }
    /// <summary>Starts the periodic pass and listens for the device coming back online.</summary>
    void Start();
    /// <summary>Runs one pass now (skipped while another is running).</summary>
    Task SyncNowAsync(CancellationToken ct = default);
    event EventHandler<SyncStatusChangedEventArgs>? StatusChanged;
    event EventHandler<SyncProgressEventArgs>? Progress;
}

public enum SyncStatus
{
    Idle,
    Syncing,
    Offline,
    Error,
}

public sealed class SyncStatusChangedEventArgs(SyncStatus status, string? error) : EventArgs
{
    public SyncStatus Status { get; } = status;
    public string? Error { get; } = error;
}

public sealed class SyncProgressEventArgs(string description, int? current, int? total) : EventArgs
{
    public string Description { get; } = description;
    public int? Current { get; } = current;
    public int? Total { get; } = total;
}
