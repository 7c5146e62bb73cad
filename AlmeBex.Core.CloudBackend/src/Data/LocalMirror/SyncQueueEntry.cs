namespace AlmeBex.Core.CloudBackend.Data.LocalMirror;

/// <summary>An offline change waiting to be pushed to the cloud backend.</summary>
public class SyncQueueEntry
{
    public Guid Id { get; set; }
    public string EntityType { get; set; } = string.Empty;
    /// <summary>
    /// Not unique across entries, so several queued changes may target one entity.
    /// </summary>
    public Guid EntityId { get; set; }
    public string Operation { get; set; } = string.Empty;
    public string PayloadJson { get; set; } = string.Empty;
    public int AttemptCount { get; set; }
    public string? LastError { get; set; }
    /// <summary>
    /// Indexed for reading the queue in creation order.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? LastAttemptAt { get; set; }
}
