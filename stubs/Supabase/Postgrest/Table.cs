// Stands in for Supabase.Postgrest.Table<T> (postgrest-csharp): an immutable query builder that runs as parameterised SQL.
using System.Collections.Immutable;
using System.Linq.Expressions;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Npgsql;
using Supabase.Postgrest.Interfaces;
using Supabase.Postgrest.Models;
using Supabase.Postgrest.Responses;
using Supabase.Realtime;
using Supabase.Realtime.Interfaces;
using Supabase.Realtime.PostgresChanges;
using static Supabase.Postgrest.Constants;

namespace Supabase.Postgrest;

/// <summary>
/// Builds queries without changing the receiver: each chained call clones the builder with
/// MemberwiseClone and adds to immutable lists, so a builder kept aside keeps its own filters.
/// Running goes through Run, which loads the cached table schema on a connection from Db. Get,
/// Write and Change then compose parameterised SQL through Sql and wrap the statement so that each
/// row comes back as jsonb text. Query turns those rows into Content and Models. Writes read the
/// row through jsonb_populate_record over a JSON payload, and Update and Delete by model match on
/// key columns.
/// </summary>
public class Table<T> : IPostgrestTable<T> where T : BaseModel, new()
{
    private readonly Db _db;
    private readonly Realtime.Client? _realtime;
    private readonly Func<string?> _user;
    private readonly ModelInfo _model = ModelInfo.For(typeof(T));
    private ImmutableList<Func<Sql, string>> _where = [];
    private ImmutableList<(string Column, Ordering Ordering, NullPosition Nulls)> _order = [];
    private ImmutableList<(string Column, JsonNode? Value)> _set = [];
    private ImmutableList<string>? _select;
    private int? _limit;
    private int? _offset;

    internal Table(Db db, Realtime.Client? realtime, Func<string?> user)
    {
        _db = db;
        _realtime = realtime;
        _user = user;
    }

    private Table<T> With(Action<Table<T>> change)
    {
        var copy = (Table<T>)MemberwiseClone();
        change(copy);
        return copy;
    }

    public IPostgrestTable<T> Where(Expression<Func<T, bool>> predicate)
    {
        var condition = Conditions.Translate(predicate.Body);
        return With(t => t._where = _where.Add(condition));
    }

    public IPostgrestTable<T> Filter<TCriterion>(string columnName, Operator op, TCriterion? criterion) =>
        With(t => t._where = _where.Add(Conditions.Compare(columnName, op, criterion)));

    public IPostgrestTable<T> Filter<TCriterion>(Expression<Func<T, object>> predicate, Operator op, TCriterion? criterion) =>
        Filter(Conditions.Column(predicate), op, criterion);

    public IPostgrestTable<T> Order(string column, Ordering ordering, NullPosition nullPosition = NullPosition.First) =>
        With(t => t._order = _order.Add((column, ordering, nullPosition)));

    public IPostgrestTable<T> Order(Expression<Func<T, object>> predicate, Ordering ordering, NullPosition nullPosition = NullPosition.First) =>
        Order(Conditions.Column(predicate), ordering, nullPosition);

    /// <summary>
    /// The foreign table name is ignored here, so the limit always applies to the top-level rows,
    /// whereas the library limits the named embedded table.
    /// </summary>
    public IPostgrestTable<T> Limit(int limit, string? foreignTableName = null) => With(t => t._limit = limit);

    /// <summary>
    /// As with Limit, the foreign table name is ignored, so the offset always pages the top-level
    /// rows.
    /// </summary>
    public IPostgrestTable<T> Offset(int offset, string? foreignTableName = null) => With(t => t._offset = offset);

    public IPostgrestTable<T> Range(int from, int to) => With(t => { t._offset = from; t._limit = to - from + 1; });

    /// <summary>
    /// Each comma-separated entry must name a column of the table, because Projection looks it up.
    /// Embedded resources such as other(*) or renamed columns therefore throw 42703 here, while
    /// PostgREST accepts them.
    /// </summary>
    public IPostgrestTable<T> Select(string columnQuery) => With(t => t._select = columnQuery.Trim() == "*"
        ? null
        : [.. columnQuery.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)]);

    public IPostgrestTable<T> Select(Expression<Func<T, object[]>> predicate) =>
        With(t => t._select = [.. ((NewArrayExpression)predicate.Body).Expressions.Select(e =>
            Conditions.Column(Conditions.Member(e) ?? throw new NotSupportedException($"No column in {e}")))]);

    public IPostgrestTable<T> Set(Expression<Func<T, object>> keySelector, object? value)
    {
        var node = JsonSerializer.SerializeToNode(value, value?.GetType() ?? typeof(object), ModelInfo.Json);
        return With(t => t._set = _set.Add((Conditions.Column(keySelector), node)));
    }

    /// <summary>Listens for changes on this table: the realtime stand-in subscribes a channel that never fires.</summary>
    public async Task<RealtimeChannel> On(PostgresChangesOptions.ListenType listenType, IRealtimeChannel.PostgresChangesHandler handler)
    {
        var channel = (_realtime ?? new Realtime.Client()).Channel("realtime:public:" + _model.Table);
        channel.Register(new PostgresChangesOptions("public", _model.Table, listenType));
        channel.AddPostgresChangeHandler(listenType, handler);
        return await channel.Subscribe();
    }

    public Task<ModeledResponse<T>> Get(CancellationToken cancellationToken = default) =>
        Run((conn, schema) =>
        {
            var sql = new Sql(schema);
            var text = new StringBuilder($"SELECT {Projection(schema, _select)} FROM {schema.Sql} AS _t{Where(sql)}");
            if (!_order.IsEmpty)
                text.Append(" ORDER BY ").AppendJoin(", ", _order.Select(o =>
                    $"{sql.Col(o.Column)} {(o.Ordering == Ordering.Descending ? "DESC" : "ASC")} NULLS {(o.Nulls == NullPosition.First ? "FIRST" : "LAST")}"));
            if (_limit is { } limit) text.Append(" LIMIT ").Append(limit);
            if (_offset is { } offset) text.Append(" OFFSET ").Append(offset);
            return Query(conn, $"SELECT to_jsonb(_s)::text FROM ({text}) _s", sql.Args, HttpStatusCode.OK, cancellationToken);
        }, cancellationToken);

    public async Task<T?> Single(CancellationToken cancellationToken = default)
    {
        var response = await Get(cancellationToken);
        if (response.Models.Count > 1)
            throw Db.Error("PGRST116", 406, "JSON object requested, multiple (or no) rows returned",
                $"The result contains {response.Models.Count} rows");
        return response.Model;
    }

    public Task<ModeledResponse<T>> Insert(T model, QueryOptions? options = null, CancellationToken cancellationToken = default) =>
        Write([model], options, upsert: options?.Upsert ?? false, cancellationToken);

    public Task<ModeledResponse<T>> Insert(ICollection<T> models, QueryOptions? options = null, CancellationToken cancellationToken = default) =>
        Write(models, options, upsert: options?.Upsert ?? false, cancellationToken);

    public Task<ModeledResponse<T>> Upsert(T model, QueryOptions? options = null, CancellationToken cancellationToken = default) =>
        Write([model], options, upsert: true, cancellationToken);

    public Task<ModeledResponse<T>> Upsert(ICollection<T> models, QueryOptions? options = null, CancellationToken cancellationToken = default) =>
        Write(models, options, upsert: true, cancellationToken);

    public Task<ModeledResponse<T>> Update(QueryOptions? options = null, CancellationToken cancellationToken = default)
    {
        var values = new JsonObject();
        foreach (var (column, value) in _set) values[column] = value?.DeepClone();
        return Change(values, [.. _set.Select(s => s.Column)], byModel: false, options, cancellationToken, delete: false);
    }

    public Task<ModeledResponse<T>> Update(T model, QueryOptions? options = null, CancellationToken cancellationToken = default) =>
        Change(Row(model), [.. _model.Columns.Where(c => !c.IgnoreOnUpdate).Select(c => c.Name)], byModel: true, options, cancellationToken, delete: false);

    public Task<ModeledResponse<T>> Delete(QueryOptions? options = null, CancellationToken cancellationToken = default) =>
        Change(null, [], byModel: false, options, cancellationToken, delete: true);

    public Task<ModeledResponse<T>> Delete(T model, QueryOptions? options = null, CancellationToken cancellationToken = default) =>
        Change(Row(model), [], byModel: true, options, cancellationToken, delete: true);

    private JsonObject Row(T model) => JsonSerializer.SerializeToNode(model, ModelInfo.Json)!.AsObject();

    private Task<ModeledResponse<T>> Run(Func<NpgsqlConnection, TableSchema, Task<ModeledResponse<T>>> work, CancellationToken ct) =>
        _db.Run(_user(), async conn => await work(conn, await TableSchema.Load(_db, conn, _model.Table)), ct);

    private string Where(Sql sql) => _where.IsEmpty ? "" : " WHERE " + string.Join(" AND ", _where.Select(w => w(sql)));

    /// <summary>The columns read back; a jsonb column read into a string property comes as its text.</summary>
    private string Projection(TableSchema schema, IEnumerable<string>? columns) =>
        string.Join(", ", (columns ?? schema.Columns.Keys).Select(name =>
        {
            var column = schema.Column(name);
            var asText = column.IsJson && _model.Columns.FirstOrDefault(c => c.Name == column.Name)?.Property.PropertyType == typeof(string);
            return $"_t.{TableSchema.Quote(column.Name)}{(asText ? "::text" : "")} AS {TableSchema.Quote(column.Name)}";
        }));

    private static async Task<ModeledResponse<T>> Query(NpgsqlConnection conn, string sql, IEnumerable<object?> args,
        HttpStatusCode status, CancellationToken ct, bool keep = true)
    {
        var response = new ModeledResponse<T>();
        var content = new JsonArray();
        await using (var cmd = Db.Command(conn, sql, args))
        await using (var reader = await cmd.ExecuteReaderAsync(ct))
        {
            while (await reader.ReadAsync(ct))
            {
                var json = reader.GetString(0);
                if (!keep) { content.Add(null); continue; }
                content.Add(JsonNode.Parse(json));
                response.Models.Add(JsonSerializer.Deserialize<T>(json, ModelInfo.Json)!);
            }
        }
        response.Content = keep ? content.ToJsonString(ModelInfo.Json) : null;
        // An empty result is answered with 204 here, even for Get, whereas PostgREST answers a
        // read with 200 and an empty array. When rows are kept, Content still holds [].
        response.ResponseMessage = BaseResponse.Status(content.Count == 0 || !keep ? HttpStatusCode.NoContent : status);
        return response;
    }

    /// <summary>Inserts row by row, so that a column a row leaves null takes its default as PostgREST's missing=default would.</summary>
    private Task<ModeledResponse<T>> Write(ICollection<T> models, QueryOptions? options, bool upsert, CancellationToken ct) =>
        Run(async (conn, schema) =>
        {
            var keep = (options?.Returning ?? QueryOptions.ReturnType.Representation) == QueryOptions.ReturnType.Representation;
            var result = new ModeledResponse<T>();
            var conflict = options?.OnConflict is { } oc
                ? oc.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList()
                : schema.PrimaryKey;
            var content = new JsonArray();
            foreach (var model in models)
            {
                var row = Row(model);
                var columns = _model.Columns
                    .Where(c => upsert ? !c.IgnoreOnInsert && !c.IgnoreOnUpdate : !c.IgnoreOnInsert && (!c.IsKey || c.KeyShouldInsert))
                    .Where(c => !(row[c.Name] is null && schema.Column(c.Name).HasDefault))
                    .Select(c => c.Name).ToList();
                var sql = new Sql(schema);
                var payload = sql.Arg(Payload(schema, row, columns));
                var list = string.Join(", ", columns.Select(TableSchema.Quote));
                var text = $"INSERT INTO {schema.Sql} AS _t ({list}) SELECT {list} FROM jsonb_populate_record(NULL::{schema.Sql}, {payload}::jsonb)";
                if (upsert)
                {
                    var update = columns.Where(c => !conflict.Contains(c)).Select(c => $"{TableSchema.Quote(c)} = EXCLUDED.{TableSchema.Quote(c)}").ToList();
                    text += $" ON CONFLICT ({string.Join(", ", conflict.Select(c => TableSchema.Quote(schema.Column(c).Name)))}) "
                        + (update.Count == 0 ? "DO NOTHING" : "DO UPDATE SET " + string.Join(", ", update));
                }
                var one = await Query(conn, Returning(schema, text), sql.Args, HttpStatusCode.Created, ct, keep);
                result.Models.AddRange(one.Models);
                foreach (var node in JsonNode.Parse(one.Content ?? "[]")!.AsArray()) content.Add(node?.DeepClone());
                if (!keep && one.ResponseMessage!.StatusCode != HttpStatusCode.NoContent) content.Add(null);
            }
            result.Content = keep ? content.ToJsonString(ModelInfo.Json) : null;
            result.ResponseMessage = BaseResponse.Status(content.Count == 0 || !keep ? HttpStatusCode.NoContent : HttpStatusCode.Created);
            return result;
        }, ct);

    /// <summary>
    /// UPDATE or DELETE of the filtered rows; <paramref name="byModel"/> also matches the model's key
    /// ([PrimaryKey] columns, else the table's primary key).
    /// </summary>
    private Task<ModeledResponse<T>> Change(JsonObject? values, List<string> columns, bool byModel, QueryOptions? options,
        CancellationToken ct, bool delete) =>
        Run((conn, schema) =>
        {
            List<string> keys = !byModel ? []
                : _model.Columns.Any(c => c.IsKey) ? [.. _model.Columns.Where(c => c.IsKey).Select(c => c.Name)]
                : schema.PrimaryKey.Count > 0 ? schema.PrimaryKey
                : throw Db.Error("PGRST105", 400, $"{schema.Name} has no primary key to match the row by");
            columns = [.. columns.Except(keys)];
            var keep = (options?.Returning ?? QueryOptions.ReturnType.Representation) == QueryOptions.ReturnType.Representation;
            var sql = new Sql(schema);
            var source = values is null ? "" : $"jsonb_populate_record(NULL::{schema.Sql}, {sql.Arg(Payload(schema, values, [.. columns, .. keys]))}::jsonb) AS _r";
            var match = keys.Select(k => $"{sql.Col(k)} = _r.{TableSchema.Quote(k)}").ToList();
            var where = Where(sql);
            if (match.Count > 0) where += (where.Length == 0 ? " WHERE " : " AND ") + string.Join(" AND ", match);
            string text;
            if (delete)
                text = $"DELETE FROM {schema.Sql} AS _t{(match.Count > 0 ? " USING " + source : "")}{where}";
            else if (columns.Count == 0)
                throw Db.Error("PGRST204", 400, "No columns to update");
            else
                text = $"UPDATE {schema.Sql} AS _t SET {string.Join(", ", columns.Select(c => $"{TableSchema.Quote(schema.Column(c).Name)} = _r.{TableSchema.Quote(c)}"))} FROM {source}{where}";
            return Query(conn, Returning(schema, text), sql.Args, HttpStatusCode.OK, ct, keep);
        }, ct);

    private string Returning(TableSchema schema, string statement) =>
        $"WITH _w AS ({statement} RETURNING _t.*) SELECT to_jsonb(_s)::text FROM (SELECT {Projection(schema, null)} FROM _w AS _t) _s";

    /// <summary>The row as jsonb_populate_record reads it; a jsonb column sent as a JSON string (RawJsonStringConverter) is parsed.</summary>
    private static string Payload(TableSchema schema, JsonObject row, IEnumerable<string> columns)
    {
        var payload = new JsonObject();
        foreach (var name in columns.Distinct())
        {
            var column = schema.Column(name);
            var value = row[name]?.DeepClone();
            if (column.IsJson && value is JsonValue v && v.TryGetValue<string>(out var text))
            {
                try { value = JsonNode.Parse(text); } catch (JsonException) { }
            }
            payload[column.Name] = value;
        }
        return payload.ToJsonString();
    }
}
