using System.Text.Json.Serialization;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// Postgrest row representation of an <c>assessment_marks</c> row.
/// Every mark belongs to a <c>(term_label, term_date, report_month)</c>
/// slot and a <c>(course_level, school_level)</c> placement.
/// </summary>
[Table("assessment_marks")]
internal class SupabaseAssessmentMarkRow : BaseModel
{
    /// <summary>
    /// shouldInsert is true, so the client-chosen Id is sent with each insert rather than left to
    /// the database.
    /// </summary>
    [PrimaryKey("id", shouldInsert: true)]
    public Guid Id { get; set; }

    [Column("user_id")]
    public Guid UserId { get; set; }

    [Column("language")]
    public string Language { get; set; } = string.Empty;

    [Column("term_label")]
    public string TermLabel { get; set; } = string.Empty;

    /// <summary>
    /// Stored as the ISO date string (<c>yyyy-MM-dd</c>) that the
    /// table column declares.
    /// </summary>
    [Column("term_date")]
    public string TermDateRaw { get; set; } = string.Empty;

    /// <summary>
    /// Kept as the raw column text; no parsing happens in this mapping.
    /// </summary>
    [Column("report_month")]
    public string ReportMonthRaw { get; set; } = string.Empty;

    [Column("course_level")]
    public string CourseLevel { get; set; } = string.Empty;

    [Column("school_level")]
    public string SchoolLevel { get; set; } = string.Empty;

    [Column("mark")]
    public double Mark { get; set; }

    [Column("mark_max")]
    public double MarkMax { get; set; }

    [Column("is_baseline")]
    public bool IsBaseline { get; set; }

    [Column("recorded_by")]
    public Guid? RecordedBy { get; set; }

    /// <summary>
    /// Excluded from inserts and updates, so a value set here never reaches the table.
    /// </summary>
    [Column("recorded_by_name", ignoreOnInsert: true,
        ignoreOnUpdate: true)]
    public string? RecordedByName { get; set; }

    [Column("change_reason")]
    public string? ChangeReason { get; set; }

    /// <summary>
    /// CreatedAt and Revision are set by the database and only hold real values on rows read back.
    /// </summary>
    [Column("created_at", ignoreOnInsert: true,
        ignoreOnUpdate: true)]
    public DateTimeOffset CreatedAt { get; set; }

    [Column("revision", ignoreOnInsert: true,
        ignoreOnUpdate: true)]
    public long Revision { get; set; }
}
