using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

[Table("pages")]
internal class SupabasePageRow : BaseModel
{
    [PrimaryKey("id", false)]
    public Guid Id { get; set; }

    [Column("book_id")]
    public Guid BookId { get; set; }

    /// <summary>
    /// The repository's reordering methods number pages from 1 within a book.
    /// </summary>
    [Column("page_number")]
    public int PageNumber { get; set; }

    [Column("image_blob_path")]
    public string? ImageBlobPath { get; set; }

    [Column("original_ocr_text")]
    public string? OriginalOcrText { get; set; }

    [Column("reference_text")]
    public string? ReferenceText { get; set; }

    [Column("pinyin")]
    public string? Pinyin { get; set; }

    [Column("english_translation")]
    public string? EnglishTranslation { get; set; }

    [Column("printed_pinyin")]
    public string? PrintedPinyin { get; set; }

    [Column("skipped")]
    public bool Skipped { get; set; }

    [Column("text_source")]
    public string? TextSource { get; set; }

    [Column("text_source_at")]
    public DateTimeOffset? TextSourceAt { get; set; }

    [Column("edited_by")]
    public Guid? EditedBy { get; set; }

    [Column("edited_at")]
    public DateTimeOffset? EditedAt { get; set; }

    [Column("updated_at")]
    public DateTimeOffset UpdatedAt { get; set; }

    /// <summary>
    /// Bumped by one on each version-checked content write; position and image updates in the
    /// repository leave it unchanged.
    /// </summary>
    [Column("version")]
    public int Version { get; set; }

    /// <summary>Raised by each picture swap, so cached copies of the old picture can be told apart.</summary>
    [Column("image_generation")]
    public int ImageGeneration { get; set; }

    /// <summary>Set when the page was taken out of its book; such pages are left out of text search.</summary>
    [Column("removed_at")]
    public DateTimeOffset? RemovedAt { get; set; }

    /// <summary>
    /// Copies every column except ImageGeneration and RemovedAt, so those two never reach the Page
    /// object.
    /// </summary>
    internal Page ToDomain() => new()
    {
        Id = Id,
        BookId = BookId,
        PageNumber = PageNumber,
        ImageBlobPath = ImageBlobPath,
        OriginalOcrText = OriginalOcrText,
        ReferenceText = ReferenceText,
        Pinyin = Pinyin,
        EnglishTranslation = EnglishTranslation,
        PrintedPinyin = PrintedPinyin,
        Skipped = Skipped,
        TextSource = TextSource,
        TextSourceAt = TextSourceAt,
        EditedBy = EditedBy,
        EditedAt = EditedAt,
        UpdatedAt = UpdatedAt,
        Version = Version,
    };
}
