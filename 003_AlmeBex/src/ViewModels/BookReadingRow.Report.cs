using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.ViewModels;

/// <summary>What the reading report keeps of each row's stored session.</summary>
public sealed partial class BookReadingRow
{
    public ReadingSession Session { get; init; } = null!;
    public Analysis? Analysis { get; init; }
    /// <summary>Blob paths of the images of the book's pages the reading was scored against.</summary>
    public IReadOnlyList<string> PageImages { get; init; } = [];
    /// <summary>The book text the reading was scored against.</summary>
    public string? ReferenceText { get; init; }
    public string ReaderName { get; init; } = "";
    public string? RecordingId => Session?.RecordingBlobPath is null ? null : SessionId.ToString("N")[..8];
    /// <summary>Null while the reader's kind is unknown.</summary>
    public string? ReportReaderKind { get; init; }
}
