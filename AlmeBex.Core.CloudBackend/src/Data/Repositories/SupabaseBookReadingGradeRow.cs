using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

[Table("book_reading_grades")]
internal class SupabaseBookReadingGradeRow : BaseModel
{
    /// <summary>
    /// Book and user together form the key, and the true flag sends both key columns on insert.
    /// </summary>
    [PrimaryKey("book_id", true)]
    public Guid BookId { get; set; }

    [PrimaryKey("user_id", true)]
    public Guid UserId { get; set; }

    /// <summary>The same reader as UserId; the database fills whichever of the two is missing.</summary>
    [Column("reader_profile_id")]
    public Guid ReaderProfileId { get; set; }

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

    /// <summary>
    /// Not nullable; FromDomain fills it with the current time when the model leaves it unset.
    /// </summary>
    [Column("graded_at")]
    public DateTimeOffset GradedAt { get; set; }

    [Column("graded_by")]
    public Guid? GradedBy { get; set; }

    /// <summary>A null scale or syllabus keeps the model's default.</summary>
    internal BookReadingGrade ToDomain()
    {
        var grade = new BookReadingGrade
        {
            BookId = BookId,
            UserId = UserId,
            ReadingGrade = ReadingGrade,
            HskBand = HskBand,
            Complexity = Complexity,
            GradedAt = GradedAt,
            GradedBy = GradedBy,
        };
        if (ScaleId is not null) grade.ScaleId = ScaleId;
        if (Syllabus is not null) grade.Syllabus = Syllabus;
        return grade;
    }

    /// <summary>
    /// ReaderProfileId is written with the same value as UserId. A GradedAt left at
    /// default(DateTimeOffset) is replaced with the current UTC time, so an unset grade saved now
    /// records now instead of the year 1 minimum value.
    /// </summary>
    internal static SupabaseBookReadingGradeRow FromDomain(BookReadingGrade grade) => new()
    {
        BookId = grade.BookId,
        UserId = grade.UserId,
        ReaderProfileId = grade.UserId,
        ReadingGrade = grade.ReadingGrade,
        HskBand = grade.HskBand,
        Complexity = grade.Complexity,
        ScaleId = grade.ScaleId,
        Syllabus = grade.Syllabus,
        GradedAt = grade.GradedAt == default ? DateTimeOffset.UtcNow : grade.GradedAt,
        GradedBy = grade.GradedBy,
    };
}
