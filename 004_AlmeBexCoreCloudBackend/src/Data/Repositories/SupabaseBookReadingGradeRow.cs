using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

[Table("book_reading_grades")]
internal class SupabaseBookReadingGradeRow : BaseModel
{
    /// <summary>
    /// book_id and user_id together form the key, giving one row per user per book. The true
    /// argument means both values are sent on insert.
    /// </summary>
    [PrimaryKey("book_id", true)]
    public Guid BookId { get; set; }

    [PrimaryKey("user_id", true)]
    public Guid UserId { get; set; }

    [Column("reading_grade")]
    public int? ReadingGrade { get; set; }

    [Column("hsk_band")]
    public string? HskBand { get; set; }

    [Column("complexity")]
    public string? Complexity { get; set; }

    [Column("scale_id")]
    public string? ScaleId { get; set; }

    [Column("syllabus")]
    public string? Syllabus { get; set; }

    [Column("graded_at")]
    public DateTimeOffset GradedAt { get; set; }

    [Column("graded_by")]
    public Guid? GradedBy { get; set; }
}
