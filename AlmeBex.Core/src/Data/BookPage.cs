namespace AlmeBex.Core.Data;

/// <summary>
/// A page of a book as the editor keeps it on the device (<see cref="EditorStore"/>): the page's
/// text, pinyin one syllable an entry, and its picture. Its id is the cloud page's once synced.
/// </summary>
public class BookPage
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid BookId { get; set; }
    public int PageNumber { get; set; }
    public string? OcrText { get; set; }
    /// <summary>The blob path of the page's picture.</summary>
    public string? ImageUri { get; set; }
    public List<string> Pinyin { get; set; } = [];
    public string? EnglishTranslation { get; set; }
    public bool Skipped { get; set; }
    public bool IsHumanVerified { get; set; }
    public bool ImageMissing { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? ModifiedAt { get; set; }
    /// <summary>The cloud row's version this copy was read at.</summary>
    public int Version { get; set; } = 1;
}
