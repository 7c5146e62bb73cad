namespace AlmeBex.Core.CloudBackend.Data.Offline;

/// <summary>The kind of server write an offline outbox entry stands for (stored as the queue entry's Operation).</summary>
public enum OfflineOperation
{
    Insert,
}
