using System.Collections.ObjectModel;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Models;

namespace AlmeBex.ViewModels;

/// <summary>What the reading report keeps of each row's stored session.</summary>
public sealed partial class BookReadingRow
{
    public ReadingSession Session { get; init; } = null!;
    public Analysis? Analysis { get; init; }
    /// <summary>Blob paths of the images of the book's pages the reading was scored against.</summary>
    public IReadOnlyList<string> PageImages { get; init; } = [];
    public string ReaderName { get; init; } = "";
    public string? RecordingId => Session?.RecordingBlobPath is null ? null : SessionId.ToString("N")[..8];
    /// <summary>Null while the reader's kind is unknown.</summary>
    public string? ReportReaderKind { get; init; }

    /// <summary>The reading's words as marked: [missed], read→said, +added.</summary>
    public string Words => string.Join(TranscriptUsesCharacterScript ? "" : " ", (MarkReview?.Display ?? Alignments).Select(a => a.Kind switch
    {
        AlignmentType.Missed => $"[{a.Expected}]",
        AlignmentType.Substituted => $"{a.Expected}→{a.Said}",
        AlignmentType.Inserted => $"+{a.Said}",
        _ => a.Expected ?? a.Said ?? "",
    }));

    /// <summary>The words read differently.</summary>
    public string SpellingSummary => Summary("Read differently", AlignmentType.Substituted);

    /// <summary>The words left out.</summary>
    public string GrammarSummary => Summary("Missed", AlignmentType.Missed);

    /// <summary>The words said that the page doesn't have.</summary>
    public string UsageSummary => Summary("Added", AlignmentType.Inserted);

    public string ReportedDateLabel => DateDisplay;

    public string StatusText => IsReanalysisUndone ? "Reanalysis undone" : HasAnalysisHistory == true ? "Reanalysed" : "";

    public string SessionText => $"{Session?.Mode} reading{(HasDuration ? $" · {DurationText}" : "")}";

    public string PageScopeText => IsWholeBookScope ? "Scored against the whole book" : "Scored against its own page";

    /// <summary>The reference text's word cells.</summary>
    public ObservableCollection<InlineUnitVm> ReferenceCells => CharacterCells;

    /// <summary>The reference text a sentence at a time.</summary>
    public IReadOnlyList<ReportCellVm> Sentences => System.Text.RegularExpressions.Regex
        .Split(ReferenceText ?? "", @"(?<=[.!?。！？\n])\s*")
        .Where(s => !string.IsNullOrWhiteSpace(s))
        .Select(s => new ReportCellVm { ReferenceText = s.Trim() })
        .ToList();

    private string Summary(string label, AlignmentType kind)
    {
        var words = (MarkReview?.Display ?? Alignments).Where(a => a.Kind == kind).Select(a => a.Expected ?? a.Said).ToList();
        return words.Count == 0 ? "" : $"{label}: {string.Join(", ", words)}";
    }
}
