using Supabase.Realtime.PostgresChanges;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>Reads raw columns of a Realtime change (the old record for a delete, else the new one).</summary>
internal static class RealtimeRowReading
{
    public static Guid? TryReadGuid(PostgresChangesResponse change, string column) =>
        Record(change) is { } record && record.TryGetValue(column, out var raw)
            && Guid.TryParse(raw?.ToString(), out var id) ? id : null;

    /// <summary>The column names the change carries, for logging.</summary>
    public static string DescribeKeys(PostgresChangesResponse change) =>
        Record(change) is { } record ? string.Join(",", record.Keys) : "none";

    private static Dictionary<string, object?>? Record(PostgresChangesResponse change) =>
        change.Event == Supabase.Realtime.Constants.EventType.Delete
            ? change.Payload?.Data?.OldRecord ?? change.Payload?.Data?.Record
            : change.Payload?.Data?.Record;
}
