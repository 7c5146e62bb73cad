using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AlmeBex.ViewModels;

/// <summary>
/// Anything on the reading report that stands for a stretch of the reference text: a word cell, a
/// sentence, or a whole reading. Its reference text is what Hear speaks and what a group toggle covers.
/// </summary>
public partial class ReportCellVm : ObservableObject
{
    /// <summary>The book text this stretch stands for.</summary>
    public string? ReferenceText { get; init; }

    /// <summary>The text a sentence shows.</summary>
    public string Text => ReferenceText ?? "";

    /// <summary>Words read differently in this stretch, one chip a word with how often.</summary>
    public ObservableCollection<RecordingSpellingRow> SpellingRuns { get; } = [];

    /// <summary>Short labels of the marks on this stretch ("missed", "misread", "added", "corrected").</summary>
    public ObservableCollection<string> Tags { get; } = [];
}

/// <summary>A word read differently, with how often and as what, in one reading.</summary>
public sealed record RecordingSpellingRow(string Word, IReadOnlyList<string> SaidAs)
{
    public string CountText => $"×{SaidAs.Count}";
}
