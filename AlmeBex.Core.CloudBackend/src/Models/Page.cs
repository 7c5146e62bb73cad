using System.ComponentModel.DataAnnotations.Schema;

namespace AlmeBex.Core.CloudBackend.Models;

/// <summary>
/// One page of a book: its image, text, pinyin and translation, versioned
/// for sync.
/// </summary>
public class Page
{
    public Guid Id { get; set; }
    public Guid BookId { get; set; }
    public int  PageNumber { get; set; }

    /// <summary>
    /// Path of the page image in blob storage.
    /// </summary>
    public string? ImageBlobPath { get; set; }
    public string? OriginalOcrText { get; set; }
    public string? ReferenceText { get; set; }
    public string? Pinyin { get; set; }
    public string? EnglishTranslation { get; set; }
    public string? PrintedPinyin { get; set; }
    public bool    Skipped { get; set; }

    /// <summary>
    /// Provenance of the page's text.
    /// </summary>
    public string? TextSource { get; set; }

    /// <summary>
    /// When the <see cref="TextSource"/> stamp was last set.
    /// </summary>
    public DateTimeOffset? TextSourceAt { get; set; }

    public Guid? EditedBy { get; set; }
    public DateTimeOffset? EditedAt { get; set; }

    /// <summary>
    /// Holds DateTimeOffset's default minimum value until it is assigned.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; set; }
    /// <summary>
    /// New pages start at version 1, not 0, even before any save.
    /// </summary>
    public int Version { get; set; } = 1;

    /// <summary>
    /// The page's saved content segments, when a caller holds them; not a column of the mirror.
    /// </summary>
    [NotMapped]
    public List<string>? Segments { get; set; }

    /// <summary>
    /// The page's saved canvas items, when a caller holds them; not a column of the mirror.
    /// </summary>
    [NotMapped]
    public List<string>? Canvas { get; set; }

    /// <summary>
    /// The page's title, when a caller holds one; not a column of the mirror.
    /// </summary>
    [NotMapped]
    public string? Title { get; set; }

    /// <summary>
    /// The page's spoken audio on this device and its length in seconds, when a caller holds them;
    /// not columns of the mirror.
    /// </summary>
    [NotMapped]
    public string? AudioPath { get; set; }

    [NotMapped]
    public double? AudioDurationSeconds { get; set; }
}
