using System.Text.Json.Serialization;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// Postgrest projection of a row in <c>reader_language_profiles</c>.
/// </summary>
[Table("reader_language_profiles")]
internal class SupabaseReaderLanguageProfileRow : BaseModel
{
    /// <summary>
    /// Composite-PK leading column. Each key column is tagged with
    /// <see cref="PrimaryKeyAttribute"/>, leftmost PK column first.
    /// The companion <see cref="Language"/> property carries the
    /// second key column.
    /// </summary>
    [PrimaryKey("user_id", shouldInsert: true)]
    public Guid UserId { get; set; }

    /// <summary>
    /// Second key column. Both key values are sent on insert, so a row is identified by user and
    /// language together.
    /// </summary>
    [PrimaryKey("language", shouldInsert: true)]
    public string Language { get; set; } = string.Empty;

    [Column("tuition_individual_hours")]
    public double? TuitionIndividualHours { get; set; }

    [Column("tuition_group_hours")]
    public double? TuitionGroupHours { get; set; }

    [Column("course_level")]
    public string? CourseLevel { get; set; }

    [Column("moe_stream")]
    public string? MoeStream { get; set; }

    [Column("moe_edition")]
    public string? MoeEdition { get; set; }

    /// <summary>Left out of inserts and updates; the database sets it.</summary>
    [Column("created_at", ignoreOnInsert: true,
        ignoreOnUpdate: true)]
    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>
    /// Unlike CreatedAt, this column is not ignored, so whatever value the caller sets is written
    /// on both insert and update.
    /// </summary>
    [Column("updated_at")]
    public DateTimeOffset UpdatedAt { get; set; }
}
