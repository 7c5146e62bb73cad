/*
 * Turns one reading session into a bindable row: fixed session details are set once at creation,
 * while marks, summaries and highlighting change later. BuildAlignmentCells copies the timing
 * alignment into Alignments and makes one cell per display unit. It then splits the units into
 * groups by transcript segment, sets each cell's state and tags, and subscribes once to playback.
 * RebuildAlignmentCellTypes can run again on its own after a reviewer's override, comparing the
 * new display marks against the stored timing marks. While a recording plays, every playback
 * change lights the cells of the group under the current position, and DetachKaraoke drops that
 * subscription.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using AlmeBex.Core.Games;
using AlmeBex.Core.Models;
using AlmeBex.Core.Services;
using AlmeBex.Services;

namespace AlmeBex.ViewModels;

/// <summary>
/// One dated reading session under its book.
/// </summary>
public sealed partial class BookReadingRow : ReportCellVm
{
    /// <summary>
    /// These session details are set once when the row is created and never raise change
    /// notifications afterwards.
    /// </summary>
    public Guid SessionId { get; init; }
    public DateTimeOffset StartedAt { get; init; }
    public string DateDisplay { get; init; } = "";
    public string BookTitle { get; init; } = "";
    public string LessonLabel { get; init; } = "";
    public bool HasLesson => !string.IsNullOrWhiteSpace(LessonLabel);
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPart))]
    private string partText = "";
    public bool HasPart => !string.IsNullOrWhiteSpace(PartText);
    [ObservableProperty]
    private ReaderCommentsSession? comments;
    public string DurationText { get; init; } = "";
    public bool HasDuration => !string.IsNullOrWhiteSpace(DurationText);
    [ObservableProperty]
    private string scoreText = "";
    [ObservableProperty]
    private string wordsSummaryText = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPartialRead))]
    private string partialReadText = "";
    public bool HasPartialRead => !string.IsNullOrWhiteSpace(PartialReadText);
    public double ScorePct { get; init; }
    public bool CanDelete { get; init; } = true;
    public bool CanReassign { get; init; }
    public IReadOnlyList<Guid> TakeSessionIds { get; init; } = [];
    public string Language { get; init; } = "";
    public string ProvenanceText { get; init; } = "";
    public bool IsEchoRead { get; init; }
    public string EchoLabel { get; init; } = "";
    /// <summary>
    /// A capture label shows for any echo read, and otherwise only when EchoLabel is non-blank and
    /// is not the "Direct deck" label.
    /// </summary>
    public bool HasCaptureLabel => IsEchoRead
        || (!string.IsNullOrWhiteSpace(EchoLabel) && EchoLabel != "Direct deck");
    public bool CanEdit { get; set; }
    public bool IsWordListTest { get; set; }
    [ObservableProperty]
    private bool isReanalysing;
    [ObservableProperty]
    private bool isReanalysingWholeBook;
    public bool CanReanalyse { get; set; }
    public string ReanalyseBlockedText { get; set; } = "";
    public bool CanReanalyseWholeBook { get; set; }
    public bool IsWholeBookScope { get; set; }
    public bool CanShare { get; init; }
    public bool CanExport { get; init; }
    public bool CanDownloadRecording => HasRecording;
    public bool CanRestorePageScope => IsWholeBookScope;
    /// <summary>
    /// HasAnalysisHistory is tri-state; null counts the same as false here, so undo is offered only
    /// once history is known to exist and has not already been undone.
    /// </summary>
    public bool CanUndoReanalysis => HasAnalysisHistory == true && !IsReanalysisUndone;
    public bool? HasAnalysisHistory { get; set; }
    public bool IsReanalysisUndone { get; set; }
    [ObservableProperty]
    private bool isUndoingReanalysis;
    [ObservableProperty]
    private bool isRestoringPageScope;
    [ObservableProperty]
    private bool isSharing;
    [ObservableProperty]
    private bool isExportingPdf;
    public RecordingPlaybackController? Playback { get; init; }
    public bool HasRecording => Playback is not null;
    /// <summary>
    /// Holds the timing alignment, which RebuildAlignmentCellTypes compares against to decide
    /// whether a displayed mark was corrected.
    /// </summary>
    private readonly ObservableCollection<CharAlignment> _alignments = [];
    public ObservableCollection<CharAlignment> Alignments => _alignments;
    public string? TranscriptPreview { get; set; }
    public bool HasTranscript => !string.IsNullOrWhiteSpace(TranscriptPreview);
    public bool TranscriptUsesCharacterScript { get; set; }
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowRecordingBoxLegend))]
    private bool hasRecordingBoxes;
    private readonly ObservableCollection<InlineUnitVm> _cells = [];
    public ObservableCollection<InlineUnitVm> Cells => _cells;
    private readonly ObservableCollection<CellGroupVm> _cellGroups = [];
    public ObservableCollection<CellGroupVm> CellGroups => _cellGroups;
    public ObservableCollection<CellGroupVm> InlineCellGroups { get; } = [];
    public ObservableCollection<CellGroupVm> SeparateCellGroups { get; } = [];
    public ObservableCollection<InlineUnitVm> CharacterCells { get; } = [];
    /// <summary>
    /// Unit index ranges per transcript segment, built from the timing alignment and reused by
    /// RebuildCellGroups and UpdateKaraoke.
    /// </summary>
    private IReadOnlyList<LineAudioMapper.UnitGroup>? _unitGroups;
    public bool ShowRecordingBoxLegend => HasRecordingBoxes;
    [ObservableProperty]
    private string referenceTextBlock = "";
    public bool HasReferenceText => !string.IsNullOrWhiteSpace(ReferenceTextBlock);
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowInline))]
    [NotifyPropertyChangedFor(nameof(ShowSeparate))]
    [NotifyPropertyChangedFor(nameof(ShowCharacters))]
    [NotifyPropertyChangedFor(nameof(ShowReferenceBlock))]
    [NotifyPropertyChangedFor(nameof(ShowRecordingBoxLegend))]
    [NotifyPropertyChangedFor(nameof(InlineCellGroups))]
    [NotifyPropertyChangedFor(nameof(SeparateCellGroups))]
    [NotifyPropertyChangedFor(nameof(CharacterCells))]
    private ReadingReportLayout? layout;
    /// <summary>
    /// With no layout yet, neither the inline nor the separate view shows.
    /// </summary>
    public bool ShowInline => Layout?.Highlight == ReadingReportLayout.HighlightMode.Inline;
    public bool ShowSeparate => Layout?.Highlight is ReadingReportLayout.HighlightMode.Separate;
    /// <summary>
    /// Only Layout changes announce this value, so TranscriptUsesCharacterScript should be set
    /// before the layout is applied.
    /// </summary>
    public bool ShowCharacters => ShowInline && TranscriptUsesCharacterScript;
    public bool ShowReferenceBlock => HasReferenceText && ShowSeparate;
    private MarkReviewSession? _markReview;
    public MarkReviewSession? MarkReview
    {
        get => _markReview;
        set => _markReview = value;
    }
    [ObservableProperty]
    private ReadingNarrationVm? narration;
    private IReadOnlyList<WordListToneIssue> _toneIssues = [];
    public IReadOnlyList<WordListToneIssue> ToneIssues
    {
        get => _toneIssues;
        set => _toneIssues = value;
    }
    private readonly ObservableCollection<ComprehensionAnswerVm> _comprehensionAnswers = [];
    public ObservableCollection<ComprehensionAnswerVm> ComprehensionAnswers => _comprehensionAnswers;
    private string _comprehensionSummary = "";
    public string ComprehensionSummary
    {
        get => _comprehensionSummary;
        set => _comprehensionSummary = value;
    }
    public bool HasComprehension => ComprehensionAnswers.Count > 0;

    /// <summary>
    /// First-unit indices of groups the user has adjusted; setting this raises no notification, so
    /// RebuildCellGroups or RefreshAdjustAffordance must run to show it.
    /// </summary>
    private IReadOnlyCollection<int>? _adjustedUnitStarts;
    public IReadOnlyCollection<int>? AdjustedUnitStarts
    {
        get => _adjustedUnitStarts;
        set => _adjustedUnitStarts = value;
    }
    /// <summary>
    /// Keeps BuildAlignmentCells from subscribing to the same Playback twice when it is called
    /// again for this row.
    /// </summary>
    private bool _karaokeHooked;
    /// <summary>
    /// Needs the display and timing lists index-aligned, because group ranges taken from timing are
    /// applied to cells indexed by display position.
    /// </summary>
    public void BuildAlignmentCells(
        IReadOnlyList<CharAlignment> display,
        IReadOnlyList<CharAlignment> timing,
        IReadOnlyList<TranscriptSegment> segments,
        string language,
        ReadingReportLayout layout)
    {
        // Setting Layout first re-announces the Show flags and group collections, which are then
        // cleared and refilled below.
        Layout = layout;
        Cells.Clear();
        Alignments.Clear();
        // The timing alignment carries the said units in recording order; the display one may
        // hold the reviewer's mark overrides on top of it.
        foreach (var unit in timing)
        {
            Alignments.Add(unit);
        }
        // Each cell's Index is its position in display; null expected or said text becomes ""
        // while the two flags keep whether it was present.
        for (var i = 0; i < display.Count; i++)
        {
            var unit = display[i];
            Cells.Add(new InlineUnitVm(
                new InlineAlignmentUnit(unit, i, unit.Expected ?? "", unit.Said ?? "",
                    unit.Expected is not null, unit.Said is not null),
                TranscriptUsesCharacterScript)
            {
                Row = this,
                ReferenceText = unit.Expected,
            });
        }
        _unitGroups = GroupUnits(timing, segments, language);
        // Alignments must already hold the timing units before RebuildAlignmentCellTypes runs,
        // since it compares against them.
        RebuildCellGroups();
        RebuildAlignmentCellTypes(display);
        if (!_karaokeHooked && Playback is not null)
        {
            Playback.PropertyChanged += OnPlaybackPropertyChanged;
            _karaokeHooked = true;
        }
    }

    /// <summary>
    /// Splits the units into one group per transcript segment: each segment takes as many said
    /// units as its text holds; units with nothing said before the next said one stay with it.
    /// </summary>
    private static IReadOnlyList<LineAudioMapper.UnitGroup> GroupUnits(
        IReadOnlyList<CharAlignment> units, IReadOnlyList<TranscriptSegment> segments, string language)
    {
        var groups = new List<LineAudioMapper.UnitGroup>();
        // For language codes starting zh, ja or ko, a segment's said count is its letters and
        // digits; for other languages it is its whitespace-separated words.
        var perCharacter = language.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
            || language.StartsWith("ja", StringComparison.OrdinalIgnoreCase)
            || language.StartsWith("ko", StringComparison.OrdinalIgnoreCase);
        var first = 0;
        var unit = 0;
        // Example in English: segments "the cat" and "sat", units the, cat, on (nothing said),
        // sat. Segment 0 counts 2 said units and takes units 0–1. The last segment takes 2–3, so
        // the unsaid "on" joins the segment after it.
        for (var seg = 0; seg < segments.Count && unit < units.Count; seg++)
        {
            var said = perCharacter
                ? segments[seg].Text.Count(char.IsLetterOrDigit)
                : segments[seg].Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
            while (unit < units.Count && said > 0)
            {
                if (units[unit].Said is not null) said--;
                unit++;
            }
            // The last segment always absorbs every unit still left, so no unit falls outside a
            // group once any segment exists.
            if (seg == segments.Count - 1) unit = units.Count;
            // A segment whose count consumed no units gets no group, so group segment indices can
            // skip numbers.
            if (unit > first)
            {
                groups.Add(new LineAudioMapper.UnitGroup(first, unit - 1, seg, segments[seg].Start, segments[seg].End));
                first = unit;
            }
        }
        // Reached only when there are no segments at all; all units then form one group with
        // segment -1 and zero times.
        if (first < units.Count)
        {
            groups.Add(new LineAudioMapper.UnitGroup(first, units.Count - 1, -1, TimeSpan.Zero, TimeSpan.Zero));
        }
        return groups;
    }

    public void RebuildAlignmentCellTypes(IReadOnlyList<CharAlignment> display)
    {
        // A reviewer's override changes the display alignment only; each cell takes its state
        // from the unit now shown at its index.
        foreach (var cell in Cells)
        {
            // Falls back to the cell's own unit when display has become shorter than the cell
            // list.
            var kind = cell.Index < display.Count ? display[cell.Index].Kind : cell.Unit.Kind;
            // Inserted and matched units both show as Pending; only substitutions and misses get
            // their own state.
            cell.State = kind switch
            {
                AlignmentType.Substituted => ReadingCharState.Forgotten,
                AlignmentType.Missed => ReadingCharState.Skipped,
                _ => ReadingCharState.Pending,
            };
            cell.Tags.Clear();
            cell.SpellingRuns.Clear();
            // The timing alignment keeps the engine's own marks, so a unit shown otherwise was corrected.
            if (kind != (cell.Index < Alignments.Count ? Alignments[cell.Index].Kind : cell.Unit.Kind)) cell.Tags.Add("corrected");
            else if (kind is AlignmentType.Missed or AlignmentType.Substituted or AlignmentType.Inserted)
                cell.Tags.Add(kind switch { AlignmentType.Missed => "missed", AlignmentType.Substituted => "misread", _ => "added" });
            // Every cell with a misread word lists all the said attempts for that same expected
            // word across the display. For example, "cat" misread as "cot" and "cut" gives both
            // cells one row with both attempts.
            if (kind == AlignmentType.Substituted && cell.Unit.Expected is { } word)
                cell.SpellingRuns.Add(new RecordingSpellingRow(word, display
                    .Where(a => a.Kind == AlignmentType.Substituted && a.Expected == word).Select(a => a.Said ?? "").ToList()));
        }
        // Raised only after every cell has its new state, tags and spelling rows.
        OnPropertyChanged(nameof(Words));
        OnPropertyChanged(nameof(SpellingSummary));
        OnPropertyChanged(nameof(GrammarSummary));
        OnPropertyChanged(nameof(UsageSummary));
    }
    public void RefreshAdjustAffordance()
    {
        // False when AdjustedUnitStarts is null as well as when it is empty.
        HasRecordingBoxes = AdjustedUnitStarts?.Count > 0;
        ReferenceTextBlock = ReferenceText ?? "";
        // ReferenceTextBlock does not notify HasReferenceText on its own, so it is raised by hand
        // here.
        OnPropertyChanged(nameof(HasReferenceText));
    }
    public void DetachKaraoke()
    {
        // Unhook the Playback subscription so a retired reading isn't kept
        // alive (and handling PropertyChanged) by the controller's events.
        if (_karaokeHooked && Playback is not null)
        {
            Playback.PropertyChanged -= OnPlaybackPropertyChanged;
        }

        // Cleared even without a Playback, so a later BuildAlignmentCells can subscribe again.
        _karaokeHooked = false;
    }
    private void RebuildCellGroups()
    {
        CellGroups.Clear();
        InlineCellGroups.Clear();
        SeparateCellGroups.Clear();
        CharacterCells.Clear();
        // A group marked as having audio can still be adjustable without a recording, but it
        // offers playback only when this row has one.
        foreach (var group in _unitGroups ?? [])
        {
            var item = new CellGroupVm
            {
                Row = this,
                StartSec = group.Start.TotalSeconds,
                EndSec = group.End.TotalSeconds,
                HasAudio = group.HasAudio && HasRecording,
                SegmentIndex = group.SegmentIndex,
                FirstUnit = group.FirstUnit,
                LastUnit = group.LastUnit,
                CanAdjust = group.HasAudio,
                IsAdjusted = AdjustedUnitStarts?.Contains(group.FirstUnit) == true,
            };
            // Each cell points back to its group; a cell whose index lies in no group's range is
            // left out of every group.
            foreach (var cell in Cells.Where(c => c.Index >= group.FirstUnit && c.Index <= group.LastUnit))
            {
                cell.Group = item;
                item.Cells.Add(cell);
            }
            CellGroups.Add(item);
            // The inline view mirrors CellGroups item for item; the separate view lists only
            // the groups with a mark in them.
            InlineCellGroups.Add(item);
            // Uses each cell's unit kind as it was built, not the state later set by
            // RebuildAlignmentCellTypes.
            if (item.Cells.Any(c => c.Unit.Kind != AlignmentType.Match))
            {
                SeparateCellGroups.Add(item);
            }
        }
        // Cells with no expected text are left out of the character view.
        foreach (var cell in Cells.Where(c => c.Unit.Expected is not null))
        {
            CharacterCells.Add(cell);
        }
    }
    private void OnPlaybackPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Runs on every Playback property change, not just position changes.
        UpdateKaraoke();
    }
    private void UpdateKaraoke()
    {
        // A position of -1 stands for no playback or paused, and clears every highlight.
        var at = Playback is null || !Playback.IsPlaying ? -1 : Playback.PositionSeconds;
        var group = at < 0
            ? (LineAudioMapper.UnitGroup?)null
            : _unitGroups?.FirstOrDefault(g => g.HasAudio && g.Start.TotalSeconds <= at && g.End.TotalSeconds > at);
        foreach (var cell in Cells)
        {
            cell.IsActive = group is { } g && cell.Index >= g.FirstUnit && cell.Index <= g.LastUnit;
        }
    }
}
