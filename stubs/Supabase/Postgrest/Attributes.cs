// Stands in for Supabase.Postgrest.Attributes (postgrest-csharp): the table and column mapping attributes.
using System.Text.Json.Serialization;

namespace Supabase.Postgrest.Attributes;

[AttributeUsage(AttributeTargets.Class)]
public class TableAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public class ColumnAttribute(string? columnName = null, JsonIgnoreCondition ignoreCondition = JsonIgnoreCondition.Never,
    bool ignoreOnInsert = false, bool ignoreOnUpdate = false) : Attribute
{
    public string? ColumnName { get; } = columnName;
    public JsonIgnoreCondition IgnoreCondition { get; } = ignoreCondition;
    public bool IgnoreOnInsert { get; } = ignoreOnInsert;
    public bool IgnoreOnUpdate { get; } = ignoreOnUpdate;
}

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public class PrimaryKeyAttribute(string? columnName = null, bool shouldInsert = false) : Attribute
{
    public string? ColumnName { get; } = columnName;
    public bool ShouldInsert { get; } = shouldInsert;
}
