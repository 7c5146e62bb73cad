using System.ComponentModel.DataAnnotations.Schema;

namespace AlmeBex.Core.CloudBackend.Models;

/// <summary>
/// The book editor's fields. Category, tag, grade, year, the character lists and the cover page are
/// kept in the device's editor store (<see cref="AlmeBex.Core.Data.EditorStore"/>) only; the others
/// are other names for the synced columns.
/// </summary>
public partial class Book
{
    /// <summary>Textbook tags, such as "识字" or "生字", that decide how a page is scanned.</summary>
    [NotMapped] public string Category { get; set; } = "";
    [NotMapped] public string Tag { get; set; } = "";
    /// <summary>The reading grade the editor worked out, as text.</summary>
    [NotMapped] public string Grade { get; set; } = "";
    [NotMapped] public int? Year { get; set; }
    /// <summary>The characters a reader collects from this book, joined with no separator.</summary>
    [NotMapped] public string? CollectableChars { get; set; }
    /// <summary>The book's character list as typed (any separators).</summary>
    [NotMapped] public string? Chars { get; set; }
    [NotMapped] public bool IsCasual { get; set; }
    [NotMapped] public bool IsSystem { get; set; }
    [NotMapped] public string? ChinesePinyin { get; set; }
    /// <summary>The page whose picture is the cover; -1 for an imported cover not yet stored.</summary>
    [NotMapped] public int? PageNumberOfCover { get; set; }

    /// <summary>The translated title.</summary>
    [NotMapped]
    public string? EnglishTitle
    {
        get => TitleTranslated;
        set => TitleTranslated = value ?? "";
    }

    [NotMapped]
    public string? CoverImageUri
    {
        get => CoverBlobPath;
        set => CoverBlobPath = value;
    }

    [NotMapped]
    public bool IsPublished
    {
        get => PublishedAt is not null;
        set => PublishedAt = value ? PublishedAt ?? DateTimeOffset.UtcNow : null;
    }

    [NotMapped]
    public DateTime CreatedAt
    {
        get => AddedAt.UtcDateTime;
        set => AddedAt = new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Utc));
    }

    /// <summary>The characters of a typed list, separators included; callers filter what they keep.</summary>
    public static IEnumerable<char> GetChars(string? text) => text ?? "";
}
