using System.Text.Json.Serialization;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// Postgrest projection of the <c>current_school_level</c> and
/// <c>school_year_start_month</c> columns on <c>users</c>.
/// </summary>
[Table("users")]
internal class SupabaseUserSchoolLevelRow : BaseModel
{
    [PrimaryKey("id", shouldInsert: false)]
    public Guid Id { get; set; }

    [Column("current_school_level")]
    public string? CurrentSchoolLevel { get; set; }

    /// <summary>
    /// Nullable, so a missing value stays null instead of defaulting to zero. No range check
    /// happens in this mapping.
    /// </summary>
    [Column("school_year_start_month")]
    public int? SchoolYearStartMonth { get; set; }
}
