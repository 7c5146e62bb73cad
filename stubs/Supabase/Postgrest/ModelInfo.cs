// Part of the stand-in for postgrest-csharp: how a row class maps to its table, and its JSON contract.
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Supabase.Postgrest.Attributes;

namespace Supabase.Postgrest;

/// <summary>
/// Maps a row class to its table and columns by reflection, caching one description per type. It
/// also supplies the System.Text.Json options that rename row properties to their column names,
/// drop unmapped or duplicate ones, and write enums as lower-case snake-case text. Text and
/// ArrayLiteral turn filter and RPC values into the text PostgreSQL parses, and collections become
/// quoted array literals.
/// </summary>
internal sealed record ColumnInfo(string Name, PropertyInfo Property, bool IgnoreOnInsert, bool IgnoreOnUpdate, bool IsKey, bool KeyShouldInsert);

internal sealed class ModelInfo
{
    private static readonly ConcurrentDictionary<Type, ModelInfo> Cache = new();

    /// <summary>Row JSON: property names are the [Column]/[PrimaryKey] names, enums are lower-case text.</summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { MapColumns } },
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) },
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public required string Table { get; init; }
    public required List<ColumnInfo> Columns { get; init; }

    public static ModelInfo For(Type type) => Cache.GetOrAdd(type, t => new ModelInfo
    {
        Table = t.GetCustomAttribute<TableAttribute>()?.Name ?? throw new InvalidOperationException($"{t.Name} has no [Table]"),
        Columns = [.. t.GetProperties().Select(Describe).OfType<ColumnInfo>().DistinctBy(c => c.Name)],
    });

    public static string? ColumnName(MemberInfo? member) =>
        member?.GetCustomAttribute<PrimaryKeyAttribute>()?.ColumnName ?? member?.GetCustomAttribute<ColumnAttribute>() switch
        {
            null => null,
            { ColumnName: { } n } => n,
            _ => member!.Name,
        };

    private static ColumnInfo? Describe(PropertyInfo p)
    {
        var name = ColumnName(p);
        if (name is null) return null;
        var col = p.GetCustomAttribute<ColumnAttribute>();
        var key = p.GetCustomAttribute<PrimaryKeyAttribute>();
        // A key that is also a [Column] is written like any column; a bare key only when shouldInsert says so.
        return new(name, p, col?.IgnoreOnInsert ?? false, col?.IgnoreOnUpdate ?? false, key is not null, col is not null || (key?.ShouldInsert ?? false));
    }

    private static void MapColumns(JsonTypeInfo info)
    {
        if (info.Kind != JsonTypeInfoKind.Object || !info.Type.GetProperties().Any(p => ColumnName(p) is not null)) return;
        var seen = new HashSet<string>();
        foreach (var prop in info.Properties.ToList())
        {
            var name = ColumnName(prop.AttributeProvider as MemberInfo);
            if (name is null || !seen.Add(name)) { info.Properties.Remove(prop); continue; }
            prop.Name = name;
        }
    }

    /// <summary>A filter or RPC value as the text PostgreSQL parses: arrays as array literals, JSON for objects.</summary>
    public static string? Text(object? value) => value switch
    {
        null => null,
        string s => s,
        bool b => b ? "true" : "false",
        DateTimeOffset d => d.ToString("O", CultureInfo.InvariantCulture),
        DateTime d => d.ToString("O", CultureInfo.InvariantCulture),
        DateOnly d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        JsonElement or JsonNode => value.ToString(),
        Enum => JsonSerializer.SerializeToElement(value, value.GetType(), Json).ToString(),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        IEnumerable e and not IDictionary => ArrayLiteral(e),
        _ => JsonSerializer.Serialize(value, value.GetType(), Json),
    };

    public static string ArrayLiteral(IEnumerable items) =>
        "{" + string.Join(",", items.Cast<object?>().Select(i => Text(i) is { } s
            ? "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""
            : "NULL")) + "}";
}
