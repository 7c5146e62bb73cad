// Local stand-in for the product's almebex-share-book edge function: as the calling account (its bearer token's sub,
// so row-level security applies), it checks that the reader granted the caller access, then copies the book and its
// pages into the reader's family through the database's share_book_with_reader function. Storage is one local
// folder here, so the copy keeps the source's file paths.
using System.Text.Json;
using System.Text.Json.Nodes;
using Npgsql;

namespace EdgeFunctions;

public static class ShareBook
{
    /// <summary>Shares the book with the reader; answers the fields the app's share service reads.</summary>
    public static async Task<object> ShareAsync(string connectionString, string bearer, JsonNode req)
    {
        var bookId = Guid.Parse((string?)req["bookId"] ?? "");
        var readerId = Guid.Parse((string?)req["readerId"] ?? "");
        await using var conn = new NpgsqlConnection(connectionString);
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        await using (var claims = new NpgsqlCommand("SELECT set_config('request.jwt.claims', $1, true)", conn))
        {
            claims.Parameters.Add(new() { Value = JsonSerializer.Serialize(new { sub = Invites.Subject(bearer), role = "authenticated" }) });
            await claims.ExecuteNonQueryAsync();
        }
        await using (var granted = new NpgsqlCommand(
            """
            SELECT 1 FROM reader_access_grants
            WHERE reader_id = $1 AND status = 'active' AND expires_at > now() AND teacher_id IN (SELECT current_profile_ids())
            """, conn))
        {
            granted.Parameters.Add(new() { Value = readerId });
            if (await granted.ExecuteScalarAsync() is null)
                return new { ok = false, shared = 0, error = "This reader has not granted you access." };
        }
        await using var share = new NpgsqlCommand("SELECT book_id, title, shared FROM share_book_with_reader($1, $2)", conn);
        share.Parameters.Add(new() { Value = bookId });
        share.Parameters.Add(new() { Value = readerId });
        await using var row = await share.ExecuteReaderAsync();
        await row.ReadAsync();
        var (copy, title, shared) = (row.GetGuid(0), row.IsDBNull(1) ? null : row.GetString(1), row.GetInt32(2));
        await row.CloseAsync();
        await tx.CommitAsync();
        return new { ok = true, shared, bookId = copy, title, reason = shared == 0 ? "already_shared" : "shared" };
    }
}
