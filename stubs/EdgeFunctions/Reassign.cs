// Local stand-in for the product's admin-reassign-activity edge function: moves one activity's rows to another reader
// of the same family in the local PostgreSQL, as the calling account (its bearer token's sub), under row-level security.
using System.Text.Json;
using System.Text.Json.Nodes;
using Npgsql;

namespace EdgeFunctions;

public static class Reassign
{
    /// <summary>The table each activity kind's session row lives in; its child rows follow it by session id.</summary>
    private static readonly Dictionary<string, string> Tables = new()
    {
        ["reading"] = "reading_sessions",
        ["spelling"] = "spelling_sessions",
        ["word_list_test"] = "word_list_tests",
        ["flashcard"] = "flashcard_sessions",
        ["game"] = "game_results",
        ["listening"] = "listening_sessions",
        ["oral"] = "oral_sessions",
        ["recall"] = "recall_check_runs",
        ["worksheet"] = "worksheet_sessions",
    };

    /// <summary>
    /// Moves the activity to the target reader and into the reader's family. Refuses a reader the caller's
    /// family doesn't hold, a reader of another family than the activity's, and a caller who is not that
    /// family's admin. Returns the HTTP status and the body.
    /// </summary>
    public static async Task<(int Status, object Body)> MoveAsync(string connectionString, string bearer, JsonNode req)
    {
        if ((string?)req["kind"] is not { } kind || !Tables.TryGetValue(kind, out var table)
            || !Guid.TryParse((string?)req["activity_id"], out var activityId) || !Guid.TryParse((string?)req["target_auth_uid"], out var targetId))
            return (400, new { ok = false, error = "bad_request" });
        var caller = Invites.Subject(bearer);

        await using var conn = new NpgsqlConnection(connectionString);
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        await Scalar(conn, "SELECT set_config('request.jwt.claims', $1, true)",
            JsonSerializer.Serialize(new Dictionary<string, string?> { ["sub"] = caller, ["role"] = "authenticated" }));
        var family = await Scalar(conn, $"SELECT u.family_id FROM {table} a JOIN users u ON u.id = a.user_id WHERE a.id = $1", activityId);
        if (family is not Guid)
            return (404, new { ok = false, error = "not_found" });
        if (await Scalar(conn, "SELECT family_id FROM users WHERE id = $1 AND removed_at IS NULL", targetId) is not Guid targetFamily
            || !targetFamily.Equals(family))
            return (403, new { ok = false, error = "other_family" });
        if (await Scalar(conn, "SELECT 1 FROM users WHERE auth_user_id = $1::uuid AND family_id = $2 AND lower(role) = 'admin'", caller, family) is null)
            return (403, new { ok = false, error = "admin_required" });
        var hasFamily = await Scalar(conn, "SELECT 1 FROM information_schema.columns WHERE table_schema = 'public' AND table_name = $1 AND column_name = 'family_id'", table) is not null;
        await Scalar(conn, $"UPDATE {table} SET user_id = $1{(hasFamily ? ", family_id = $3" : "")} WHERE id = $2",
            hasFamily ? [targetId, activityId, targetFamily] : [targetId, activityId]);
        await tx.CommitAsync();
        return (200, new { ok = true });
    }

    private static async Task<object?> Scalar(NpgsqlConnection conn, string sql, params object?[] args)
    {
        await using var cmd = new NpgsqlCommand(sql, conn);
        foreach (var a in args) cmd.Parameters.Add(new NpgsqlParameter { Value = a ?? DBNull.Value });
        var value = await cmd.ExecuteScalarAsync();
        return value is DBNull ? null : value;
    }
}
