// Stands in for Supabase.Postgrest.Client (postgrest-csharp): tables and RPC calls, run against the local PostgreSQL.
using System.Collections;
using System.Net;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Supabase.Postgrest.Models;
using Supabase.Postgrest.Responses;

namespace Supabase.Postgrest;

/// <summary>
/// Hands out Table builders that share its database, realtime client and current-user callback, and
/// runs RPC calls as SQL. Rpc checks the name and looks the function up in pg_proc to learn whether
/// it returns a set or void. It then binds each named argument as a text parameter and wraps the
/// call so that PostgreSQL returns the JSON body.
/// </summary>
public class PostgrestClient
{
    private readonly Db _db;
    private readonly Realtime.Client? _realtime;
    private readonly Func<string?> _user;

    internal PostgrestClient(Db db, Realtime.Client? realtime, Func<string?> user)
    {
        _db = db;
        _realtime = realtime;
        _user = user;
    }

    public Table<T> Table<T>() where T : BaseModel, new() => new(_db, _realtime, _user);

    /// <summary>
    /// Calls public.<paramref name="procedureName"/> with named arguments (an anonymous object or a dictionary).
    /// Content is the JSON PostgREST would answer: an array for a set-returning function, the value otherwise,
    /// empty for a void function.
    /// </summary>
    public Task<BaseResponse> Rpc(string procedureName, object? parameters = null) => _db.Run(_user(), async conn =>
    {
        if (!Regex.IsMatch(procedureName, "^[A-Za-z_][A-Za-z0-9_]*$"))
            throw Db.Error("PGRST202", 404, $"Could not find the function public.{procedureName}");
        bool? setReturning = null, isVoid = false;
        await using (var find = Db.Command(conn,
            "SELECT p.proretset, p.prorettype = 'void'::regtype FROM pg_proc p WHERE p.pronamespace = 'public'::regnamespace AND p.proname = $1 LIMIT 1",
            [procedureName]))
        await using (var r = await find.ExecuteReaderAsync())
        {
            if (await r.ReadAsync()) { setReturning = r.GetBoolean(0); isVoid = r.GetBoolean(1); }
        }
        if (setReturning is null)
            throw Db.Error("PGRST202", 404, $"Could not find the function public.{procedureName} in the schema cache");

        var args = new List<object?>();
        var named = Arguments(parameters).Select(a =>
        {
            if (!Regex.IsMatch(a.Key, "^[A-Za-z_][A-Za-z0-9_]*$")) throw Db.Error("PGRST202", 404, $"Bad argument name {a.Key}");
            args.Add(ModelInfo.Text(a.Value));
            return $"{a.Key} := ${args.Count}";
        });
        var call = $"public.{procedureName}({string.Join(", ", named)})";
        var sql = setReturning.Value ? $"SELECT coalesce(jsonb_agg(to_jsonb(_f)), '[]')::text FROM {call} AS _f"
            : isVoid == true ? $"SELECT 1 FROM (SELECT {call}) _f"
            : $"SELECT to_jsonb({call})::text";
        await using var cmd = Db.Command(conn, sql, args);
        var result = await cmd.ExecuteScalarAsync();
        var content = isVoid == true || result is DBNull or null ? null : (string)result;
        return new BaseResponse
        {
            Content = content,
            ResponseMessage = BaseResponse.Status(content is null ? HttpStatusCode.NoContent : HttpStatusCode.OK),
        };
    });

    private static IEnumerable<KeyValuePair<string, object?>> Arguments(object? parameters) => parameters switch
    {
        null => [],
        IDictionary<string, object?> d => d,
        IDictionary d => d.Keys.Cast<object>().Select(k => new KeyValuePair<string, object?>(k.ToString()!, d[k])),
        _ => parameters.GetType().GetProperties().Select(p => new KeyValuePair<string, object?>(
            p.GetCustomAttribute<JsonPropertyNameAttribute>()?.Name ?? p.Name, p.GetValue(parameters))),
    };
}
