// Part of the stand-in for postgrest-csharp: a table's columns as the database declares them (PostgREST's schema cache).
using System.Collections.Concurrent;
using Npgsql;

namespace Supabase.Postgrest;

/// <summary>
/// Reads a table's columns, types, defaults and primary key from pg_attribute and pg_index, caching
/// the result per connection string and table. Column throws 42703 for an unknown name.
/// </summary>
internal sealed record DbColumn(string Name, string Type, bool HasDefault)
{
    public bool IsJson => Type is "jsonb" or "json";
}

internal sealed class TableSchema
{
    private static readonly ConcurrentDictionary<(string, string), TableSchema> Cache = new();

    public required string Name { get; init; }
    public required Dictionary<string, DbColumn> Columns { get; init; }
    public required List<string> PrimaryKey { get; init; }

    public string Sql => "public." + Quote(Name);

    public static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";

    public DbColumn Column(string name) => Columns.TryGetValue(name.Trim(), out var c)
        ? c
        : throw Db.Error("42703", 400, $"column {Name}.{name.Trim()} does not exist");

    public static async Task<TableSchema> Load(Db db, NpgsqlConnection conn, string table)
    {
        if (Cache.TryGetValue((db.ConnectionString, table), out var known)) return known;
        var columns = new Dictionary<string, DbColumn>();
        var key = new List<string>();
        await using (var cmd = Db.Command(conn, """
            SELECT a.attname::text, format_type(a.atttypid, a.atttypmod), a.atthasdef,
                   coalesce(a.attnum = ANY(i.indkey), false)
            FROM pg_attribute a
            LEFT JOIN pg_index i ON i.indrelid = a.attrelid AND i.indisprimary
            WHERE a.attrelid = to_regclass($1) AND a.attnum > 0 AND NOT a.attisdropped
            ORDER BY a.attnum
            """, ["public." + Quote(table)]))
        await using (var r = await cmd.ExecuteReaderAsync())
        {
            while (await r.ReadAsync())
            {
                columns[r.GetString(0)] = new(r.GetString(0), r.GetString(1), r.GetBoolean(2));
                if (r.GetBoolean(3)) key.Add(r.GetString(0));
            }
        }
        if (columns.Count == 0)
            throw Db.Error("42P01", 404, $"relation \"public.{table}\" does not exist");
        return Cache[(db.ConnectionString, table)] = new TableSchema { Name = table, Columns = columns, PrimaryKey = key };
    }
}
