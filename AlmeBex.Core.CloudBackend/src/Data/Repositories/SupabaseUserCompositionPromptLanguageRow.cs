using System.Text.Json.Serialization;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// Postgrest projection of the <c>composition_prompt_language</c>
/// column on <c>users</c>. Stored as a nullable text column.
/// </summary>
[Table("users")]
internal class SupabaseUserCompositionPromptLanguageRow : BaseModel
{
    [PrimaryKey("id", shouldInsert: false)]
    public Guid Id { get; set; }

    /// <summary>
    /// Nullable text, so an unset column arrives as null, not as an empty string.
    /// </summary>
    [Column("composition_prompt_language")]
    public string? CompositionPromptLanguage { get; set; }
}
