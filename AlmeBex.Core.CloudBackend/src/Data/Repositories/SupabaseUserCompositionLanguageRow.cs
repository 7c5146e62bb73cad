using System.Text.Json.Serialization;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// Postgrest projection of the <c>composition_language</c> column
/// on <c>users</c>.
/// </summary>
[Table("users")]
internal class SupabaseUserCompositionLanguageRow : BaseModel
{
    [PrimaryKey("id", shouldInsert: false)]
    public Guid Id { get; set; }

    /// <summary>
    /// Maps one column only. Id is never inserted, so this row reads or updates an existing user.
    /// </summary>
    [Column("composition_language")]
    public string? CompositionLanguage { get; set; }
}
