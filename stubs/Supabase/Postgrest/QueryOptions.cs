// Stands in for Supabase.Postgrest.QueryOptions (postgrest-csharp): options of a write.
namespace Supabase.Postgrest;

public class QueryOptions
{
    public enum ReturnType { Minimal, Representation }

    public ReturnType Returning { get; set; } = ReturnType.Representation;

    /// <summary>Comma-separated conflict columns of an upsert; the table's primary key when null.</summary>
    public string? OnConflict { get; set; }

    public bool Upsert { get; set; }
}
