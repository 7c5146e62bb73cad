// Part of the stand-in for the Supabase client: the local PostgreSQL connection that replaces the HTTP services.
using System.Text.Json;
using Npgsql;
using Supabase.Postgrest.Exceptions;

namespace Supabase;

/// <summary>One transaction a request, started with the caller's claims so that auth.uid() answers as PostgREST would.</summary>
internal sealed class Db(string connectionString)
{
    private readonly NpgsqlDataSource _source =
        NpgsqlDataSource.Create(new NpgsqlConnectionStringBuilder(connectionString) { IncludeErrorDetail = true });

    public string ConnectionString { get; } = connectionString;

    /// <summary>Runs <paramref name="work"/> in one transaction as the user <paramref name="uid"/> (anonymous when null).</summary>
    public async Task<T> Run<T>(string? uid, Func<NpgsqlConnection, Task<T>> work, CancellationToken ct = default)
    {
        try
        {
            await using var conn = await _source.OpenConnectionAsync(ct);
            await using var tx = await conn.BeginTransactionAsync(ct);
            var claims = uid is null
                ? "{\"role\":\"anon\"}"
                : JsonSerializer.Serialize(new Dictionary<string, string> { ["sub"] = uid, ["role"] = "authenticated" });
            await using (var set = new NpgsqlCommand("SELECT set_config('request.jwt.claims', $1, true)", conn))
            {
                set.Parameters.Add(new() { Value = claims });
                await set.ExecuteNonQueryAsync(ct);
            }
            var result = await work(conn);
            await tx.CommitAsync(ct);
            return result;
        }
        catch (PostgresException e)
        {
            throw ToPostgrest(e);
        }
        catch (NpgsqlException e) when (e is not PostgresException)
        {
            // The database being out of reach reads to callers as the network being down.
            throw new HttpRequestException(e.Message, e);
        }
    }

    public static NpgsqlCommand Command(NpgsqlConnection conn, string sql, IEnumerable<object?> args)
    {
        var cmd = new NpgsqlCommand(sql, conn);
        foreach (var a in args)
            cmd.Parameters.Add(new NpgsqlParameter { Value = a ?? DBNull.Value, NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Unknown });
        return cmd;
    }

    public static PostgrestException Error(string code, int status, string message, string? details = null, string? hint = null)
    {
        var body = JsonSerializer.Serialize(new { code, message, details, hint }, Postgrest.ModelInfo.Json);
        return new PostgrestException(body) { Code = code, StatusCode = status, Content = body };
    }

    private static PostgrestException ToPostgrest(PostgresException e)
    {
        var (code, status) = e.SqlState switch
        {
            "23505" or "23503" => (e.SqlState, 409),
            "42501" => (e.SqlState, 403),
            "42883" => ("PGRST202", 404),
            "42P01" => (e.SqlState, 404),
            var s when s.StartsWith("22") || s.StartsWith("23") || s.StartsWith("P0") => (s, 400),
            var s => (s, 500),
        };
        var ex = Error(code, status, e.MessageText, e.Detail, e.Hint);
        return new PostgrestException(ex.Message, e) { Code = ex.Code, StatusCode = ex.StatusCode, Content = ex.Content };
    }
}
