/*
 * Maps a row of the assessment_marks table for the Supabase Postgrest client. Each property is
 * bound to a column name by its attribute, and BaseModel supplies the model behaviour the client
 * uses to read and write it.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace AlmeBex.Core.CloudBackend.Models;

/// <summary>
/// Recorded result of an assessment, e.g. 42/50.
/// Mirrors <c>public.assessment_marks</c>.
/// </summary>
[Table("assessment_marks")]
public class AssessmentMark : BaseModel
{
    [PrimaryKey("id")]
    public Guid Id { get; set; }

    [Column("user_id")]
    public Guid UserId { get; set; }

    /// <summary>
    /// The null! initialisers only silence nullable warnings; these strings stay null until the
    /// client fills them from a row or a caller assigns them.
    /// </summary>
    [Column("language")]
    public string Language { get; set; } = null!;

    [Column("term_label")]
    public string TermLabel { get; set; } = null!;

    [Column("term_date")]
    public DateOnly TermDate { get; set; }

    [Column("report_month")]
    public DateOnly ReportMonth { get; set; }

    [Column("course_level")]
    public string CourseLevel { get; set; } = null!;

    [Column("school_level")]
    public string SchoolLevel { get; set; } = null!;

    [Column("mark")]
    public double Mark { get; set; }

    [Column("mark_max")]
    public double MarkMax { get; set; }

    [Column("is_baseline")]
    public bool IsBaseline { get; set; }

    /// <summary>
    /// RecordedBy may be null while RecordedByName is declared non-nullable, so the name is held in
    /// its own column and does not depend on the id.
    /// </summary>
    [Column("recorded_by")]
    public Guid? RecordedBy { get; set; }

    [Column("recorded_by_name")]
    public string RecordedByName { get; set; } = null!;

    [Column("change_reason")]
    public string? ChangeReason { get; set; }

    [Column("created_at")]
    public DateTimeOffset CreatedAt { get; set; }

    [Column("revision")]
    public long Revision { get; set; }
}
