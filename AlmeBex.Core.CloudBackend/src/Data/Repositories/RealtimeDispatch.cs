using Microsoft.Extensions.Logging;
using Supabase.Realtime.PostgresChanges;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// Routes a Realtime row change by the row's numeric <c>pg_id</c>: inserts and updates are handed to
/// a re-read, deletes to the delete handler. Changes to other tables, or without a pg_id, are dropped.
/// </summary>
internal static class RealtimeDispatch
{
    public static void Dispatch(PostgresChangesResponse change, string table, ILogger logger,
        Func<long, Task> fetchByPostgresId, Action<long> deletePostgresId)
    {
        var data = change.Payload?.Data;
        if (data is null || !string.Equals(data.Table, table, StringComparison.OrdinalIgnoreCase)) return;

        var record = data.Type == Supabase.Realtime.Constants.EventType.Delete ? data.OldRecord : data.Record;
        if (record is null || !record.TryGetValue("pg_id", out var raw) || !long.TryParse(raw?.ToString(), out var pgId))
        {
            logger.LogDebug("realtime {Table} {Type} change without pg_id dropped", table, data.Type);
            return;
        }

        if (data.Type == Supabase.Realtime.Constants.EventType.Delete)
        {
            deletePostgresId(pgId);
            return;
        }

        _ = fetchByPostgresId(pgId).ContinueWith(
            t => logger.LogWarning(t.Exception, "realtime re-read of {Table} pg_id={PgId} failed", table, pgId),
            TaskContinuationOptions.OnlyOnFaulted);
    }
}
