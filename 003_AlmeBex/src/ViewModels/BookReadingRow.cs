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
public sealed partial class BookReadingRow : ObservableObject
{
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
    private string scoreText;
    [ObservableProperty]
    private string wordsSummaryText;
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
    /// An echo read always shows its capture label. Otherwise the label shows only when it is
    /// non-blank and not "Direct deck".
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
    /// A null HasAnalysisHistory means unknown and is treated as no history.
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
    private IReadOnlyList<LineAudioMapper.UnitGroup>? _unitGroups;
    public bool ShowRecordingBoxLegend => HasRecordingBoxes;
    [ObservableProperty]
    private string referenceTextBlock;
    public bool HasReferenceText => !string.IsNullOrWhiteSpace(ReferenceTextBlock);
    /// <summary>
    /// Changing the layout also re-announces the cell collections so bound views re-read them.
    /// </summary>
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
    /// With no layout, none of the Show* views are visible.
    /// </summary>
    public bool ShowInline => Layout?.Highlight == ReadingReportLayout.HighlightMode.Inline;
    public bool ShowSeparate => Layout?.Highlight is ReadingReportLayout.HighlightMode.Separate
        or ReadingReportLayout.HighlightMode.Recordings;
    public bool ShowCharacters => Layout?.Mode == ReadingReportLayout.DisplayMode.Characters;
    public bool ShowReferenceBlock => HasReferenceText && Layout?.Mode
        is (ReadingReportLayout.DisplayMode.Sentences
        or ReadingReportLayout.DisplayMode.Paragraphs
        or ReadingReportLayout.DisplayMode.Full);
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

    private IReadOnlyCollection<int>? _adjustedUnitStarts;
    public IReadOnlyCollection<int>? AdjustedUnitStarts
    {
        get => _adjustedUnitStarts;
        set => _adjustedUnitStarts = value;
    }
    private bool _karaokeHooked;
    public void BuildAlignmentCells(
        IReadOnlyList<CharAlignment> display,
        IReadOnlyList<CharAlignment> timing,
        IReadOnlyList<TranscriptSegment> segments,
        string language,
        ReadingReportLayout layout)
    {
        // Threaded by ref through Tokenize so StartChar keeps counting across segments instead of
        // restarting at zero for each one.
        var offset = 0;
        for (var segIndex = 0; segIndex < segments.Count; segIndex++)
        {
            foreach (var unit in LineAudioMapper.Tokenize(
                         segments[segIndex].Text, language, segIndex, ref offset))
            {
                var texts = LineAudioMapper.UnitGroupTexts(
                    display, unit.StartChar, unit.CharCount);
                // A unit whose words anchored out of the read's forward
                // sequence reads as skipped, even with real samples feeding
                // Speechace (that pairing is what skipped, not scored).
                var timingAnchored = unit.CharCount == 0
                    || LineAudioMapper.TokenUnitNote(
                        timing, unit.StartChar, unit.CharCount) is null;
                // The cell stays Neutral if the layout can't highlight, the unit covers no display
                // text, every covered text already yields a note, or the unit isn't anchored in
                // timing.
                var noPartners = !layout.CanHighlight
                    || texts.Length == 0
                    || !texts.Any(t => LineSegmenter.UnitNoteForToken(
                        t, unit.Category, segments[segIndex].Note) is null)
                    || !timingAnchored;
                var cellType = noPartners
                    ? InlineUnitType.Neutral
                    : unit.Category == UnitCategory.Grapheme
                        ? InlineUnitType.Grapheme
                        : InlineUnitType.Conjunct;
                // A zero-width unit is an over-read. A conjunct that starts on a space is labelled
                // by the character before it.
                var markerText = unit.CharCount == 0
                    ? "(over-read)"
                    : cellType == InlineUnitType.Conjunct
                        ? display[unit.StartChar].Text == " "
                            ? $"(missed space after {display[unit.StartChar - 1].Text})"
                            : texts.Length == 1
                                ? $"{LineSegmenter.Describe(unit.Text)} {language.SpeechLabel()}"
                                : string.Join(' ', texts)
                        : "";
                Cells.Add(new InlineUnitVm
                {
                    Text = unit.Text,
                    Type = cellType,
                    StartChar = unit.StartChar,
                    CharCount = unit.CharCount,
                    SegIndex = unit.SegIndex,
                    ConnectedText = string.Join(' ', texts),
                    MarkerText = markerText
                });
            }
        }
        // Grouping runs before typing because RebuildAlignmentCellTypes reads the cached
        // _unitGroups; the types and markers set above are only a first pass that it resets and
        // recomputes.
        RebuildCellGroups();
        RebuildAlignmentCellTypes(display);
    }
    public void RebuildAlignmentCellTypes(IReadOnlyList<CharAlignment> display)
    {
        // Works on a snapshot. Every cell is reset first, so a cell that no group claims stays
        // Neutral with no marker, except an over-read.
        var cells = Cells.ToArray();
        foreach (var cell in cells)
        {
            cell.Type = InlineUnitType.Neutral;
            cell.ConnectedText = "";
            cell.MarkerText = cell.CharCount == 0 ? "(over-read)" : "";
        }
        // Uses the groups cached by RebuildCellGroups and only recomputes when none are cached
        // yet.
        var groups = _unitGroups ?? LineAudioMapper.GroupUnitsForDisplay(
            cells.Select(cell => new LineAudioMapper.Unit(
                cell.Text,
                cell.StartChar,
                cell.CharCount,
                cell.SegIndex,
                InlineUnitCanHighlight(cell)
                    ? (cell.StartChar >= 0 && cell.StartChar < Alignments.Count
                        && LineAudioMapper.IsConjunct(Alignments[cell.StartChar].Text)
                            ? UnitCategory.Conjunct
                            : cell.Text.ContainsSpeechahLetters()
                                ? UnitCategory.Grapheme
                                : UnitCategory.Space)
                    : UnitCategory.Space,
                cell.STypeCategory)));
        foreach (var group in groups)
        {
            var texts = LineAudioMapper.UnitGroupTexts(
                display, group.StartChar, group.CharCount);
            var scoredRuns = LineAudioMapper.UnitGroupRuns(
                display, group.StartChar, group.CharCount);
            var frameRuns = LineAudioMapper.UnitGroupRuns(
                Alignments, group.StartChar, group.CharCount);
            // A group is highlighted only when highlighting is allowed, it has scored runs, at
            // least one run resolves to a score unit (an explicit STypeCategory overrides the
            // looked-up note), the frame and scored run counts match, any run containing "fav"
            // spans the whole group, and a grapheme group has exactly one run. Failing any of
            // these leaves it Neutral.
            var cellType = group.CanHighlight && scoredRuns.Length > 0
                && scoredRuns.Any(r => (group.STypeCategory
                    ?? LineSegmenter.UnitNoteForToken(r.Text, group.Category,
                        group.SegIndex < Narration?.Segments.Count
                            ? Narration.Segments[group.SegIndex].Note : null)) is not null)
                && frameRuns.Length == scoredRuns.Length
                && scoredRuns.All(r => !r.Text.Contains("fav")
                    || (r.Start == group.StartChar && r.Start + r.Length == group.StartChar + group.CharCount))
                && ((group.Category == UnitCategory.Grapheme && scoredRuns.Length == 1)
                    || group.Category == UnitCategory.Conjunct)
                    ? scoredRuns.Any(r =>
                        (group.STypeCategory
                            ?? LineSegmenter.UnitNoteForToken(
                                r.Text,
                                group.Category,
                                group.SegIndex < Narration?.Segments.Count
                                    ? Narration.Segments[group.SegIndex].Note
                                    : null))
                            is var unit
                        && ((unit == SpeechahScoreUnit.Letter
                                && r.ExpectedText == "r")
                            || (unit is not (SpeechahScoreUnit.ConsonantInit
                                or SpeechahScoreUnit.ConsonantFinal
                                or SpeechahScoreUnit.Vowel)
                                && (r.Text.HasConjunctFormRisk(Language)
                                    || r.Text.HasConjunctLowRisk(Language)) && (!r.Text.Contains("fav")
                                    || r.ExpectedText is not ("v" or "f")))
                            || (r.Text.Contains("fav")
                                && (group.STypeCategory ?? LineSegmenter.UnitNoteForToken(r.Text, group.Category,
                                        group.SegIndex < Narration?.Segments.Count
                                            ? Narration.Segments[group.SegIndex].Note
                                            : null)) is SpeechahScoreUnit.Letter
                                    or SpeechahScoreUnit.ConsonantInit
                                    or SpeechahScoreUnit.ConsonantFinal
                                    or SpeechahScoreUnit.CombinedConsonant
                                    or SpeechahScoreUnit.ConsonantCluster
                                    or SpeechahScoreUnit.Vowel)))
                        ? InlineUnitType.SuspectConjunct
                        : group.Category == UnitCategory.Conjunct
                            ? InlineUnitType.Conjunct
                            : InlineUnitType.Grapheme
                    : InlineUnitType.Neutral;
            // Scans every cell for each group, so the cost grows with groups times cells.
            foreach (var cell in cells)
            {
                if (!InlineUnitBelongsToGroup(group, cell))
                {
                    continue;
                }
                cell.Type = cellType;
                // An existing marker, such as an over-read, is kept; only Conjunct cells get a
                // fresh description.
                cell.MarkerText = string.IsNullOrWhiteSpace(cell.MarkerText)
                    ? cellType != InlineUnitType.Conjunct
                        ? ""
                        : texts.Length == 1
                            ? $"{LineSegmenter.Describe(group.Text)} {Language.SpeechLabel()}"
                            : string.Join(' ', texts)
                    : cell.MarkerText;
            }
        }

        // The comparison is spent once the cells carry their final marks:
        // release its per-frame Alignments subscription rather than leaving
        // a retired reading feeding its styles for the life of the session.
        DetachKaraoke();
        // After this clear, Alignments-based lookups find nothing: the category checks below fall
        // through to Grapheme or Space, and karaoke has no frames to match.
        Alignments.Clear();
        // Regroups with Alignments now empty, so no group is categorised Conjunct from the
        // alignment lookup.
        RebuildCellGroups();
    }
    public void RefreshAdjustAffordance()
    {
        // A null AdjustedUnitStarts counts as no boxes.
        HasRecordingBoxes = AdjustedUnitStarts?.Count > 0;
        ReferenceTextBlock = Layout?.ReferenceTextBlock ?? "";
        // HasReferenceText is computed and not raised by ReferenceTextBlock, so it is notified by
        // hand here.
        OnPropertyChanged(nameof(HasReferenceText));
    }
    /// <summary>
    /// Safe to call repeatedly; the flag is cleared even when Playback is null.
    /// </summary>
    public void DetachKaraoke()
    {
        // Unhook the Playback subscription so a retired reading isn't kept
        // alive (and handling PropertyChanged) by the controller's events.
        if (_karaokeHooked && Playback is not null)
        {
            Playback.PropertyChanged -= OnPlaybackPropertyChanged;
        }

        _karaokeHooked = false;
    }
    private void RebuildCellGroups()
    {
        _unitGroups = LineAudioMapper.GroupUnitsForDisplay(
            Cells.Select(cell => new LineAudioMapper.Unit(
                cell.Text,
                cell.StartChar,
                cell.CharCount,
                cell.SegIndex,
                InlineUnitCanHighlight(cell)
                    ? (cell.StartChar >= 0 && cell.StartChar < Alignments.Count
                        && LineAudioMapper.IsConjunct(Alignments[cell.StartChar].Text)
                            ? UnitCategory.Conjunct
                            : cell.Text.ContainsSpeechahLetters()
                                ? UnitCategory.Grapheme
                                : UnitCategory.Space)
                    : UnitCategory.Space,
                cell.STypeCategory)));

        CellGroups.Clear();
        var layout = _unitGroups
            .SelectMany(group => BookReadingRow.CellsForGroup(group, SeparateCellGroups));
        foreach (var item in layout)
        {
            CellGroups.Add(item);
        }

        // The inline view mirrors CellGroups item for item.
        InlineCellGroups.Clear();
        foreach (var item in CellGroups)
        {
            InlineCellGroups.Add(item);
        }

        CharacterCells.Clear();
        // CharacterCells holds the same cell instances as Cells, so clearing MarkerText here also
        // clears it on the inline cells.
        foreach (var cell in _unitGroups.SelectMany(group => group.Cells).Where(cell => InlineUnitCanHighlight(cell)))
        {
            cell.MarkerText = "";
            CharacterCells.Add(cell);
        }
    }
    private void OnPlaybackPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        UpdateKaraoke();
    }
    private void UpdateKaraoke()
    {
        // -1 means nothing is playing or there is no playback, and every cell goes inactive.
        var active = Playback is null || !Playback.IsPlaying
            ? -1
            : LineAudioMapper.TokenFrameIndexAt(Alignments, Playback.PlaybackPosition);
        // The groups are rebuilt on every Playback PropertyChanged, whichever property changed.
        // The active group is the first with StartChar <= active < StartChar + CharCount, so a
        // zero-width group is never active.
        var group = active >= 0
            ? LineAudioMapper.GroupUnitsForDisplay(
                    Cells.Select(cell => new LineAudioMapper.Unit(
                        cell.Text,
                        cell.StartChar,
                        cell.CharCount,
                        cell.SegIndex,
                        InlineUnitCanHighlight(cell)
                            ? (cell.StartChar >= 0 && cell.StartChar < Alignments.Count
                                && LineAudioMapper.IsConjunct(Alignments[cell.StartChar].Text)
                                    ? UnitCategory.Conjunct
                                    : cell.Text.ContainsSpeechahLetters()
                                        ? UnitCategory.Grapheme
                                        : UnitCategory.Space)
                            : UnitCategory.Space,
                        cell.STypeCategory)))
                .FirstOrDefault(item => item.StartChar <= active && item.StartChar + item.CharCount > active)
            : null;
        foreach (var cell in Cells)
        {
            cell.IsActive = group is not null && InlineUnitBelongsToGroup(group, cell);
        }
        CharacterCells.Clear();
        // Same instances as Cells: each playback change wipes the markers on every highlightable
        // inline cell, not just the character view.
        foreach (var cell in Cells.Where(InlineUnitCanHighlight))
        {
            cell.MarkerText = "";
            CharacterCells.Add(cell);
        }
    }
}
