using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Models;
using AlmeBex.Core.Recording;
using AlmeBex.Core.Services;
using AlmeBex.Services.Reading;

namespace AlmeBex.ViewModels;

/// <summary>
/// The reading's background state: the whole-book walk's page order, the per-page practice
/// trails worked out from the saved page takes, and what a finished analysis puts on the page.
/// </summary>
public partial class ReadingViewModel
{
    // ----- Whole-book walk -----------------------------------------------

    private readonly HashSet<Page> _wholeBookExcluded = [];
    private Page? wholeBookStartPage;
    private Page? wholeBookExtraStartPage;

    /// <summary>Begins a walk from the page on show, with no page left out.</summary>
    private void StartWholeBookWalk()
    {
        wholeBookStartPage = CurrentPage;
        wholeBookExtraStartPage = null;
        _wholeBookExcluded.Clear();
        SyncWholeBookItems();
    }

    /// <summary>
    /// Lists the walk in <see cref="WholeBookPages"/>: the pages after its first one (the earlier
    /// extra start when one was turned to), in order, less the excluded ones.
    /// </summary>
    private void SyncWholeBookItems()
    {
        var first = wholeBookExtraStartPage ?? wholeBookStartPage;
        var from = first is null ? 0 : Math.Max(Pages.IndexOf(first), 0);
        WholeBookPages.Clear();
        foreach (var page in Pages.Skip(from + 1).Where(p => !_wholeBookExcluded.Contains(p)))
            WholeBookPages.Add(new WholeBookPageRow { PageLabel = $"Page {page.PageNumber}", ScoreText = "", StatusText = "", DetailText = "" });
    }

    // ----- Background analyses -------------------------------------------

    private int analysisWatchCount;
    private int analysisRefreshGeneration;

    [ObservableProperty] private IReadOnlyDictionary<Guid, PageTrail> pageTrailsById = new Dictionary<Guid, PageTrail>();
    [ObservableProperty] private IReadOnlyDictionary<Guid, PageRecording> recordingsByPageId = new Dictionary<Guid, PageRecording>();
    [ObservableProperty] private IReadOnlyDictionary<Guid, PageRecording?> resultsByPageId = new Dictionary<Guid, PageRecording?>();

    private ReadingBackgroundWork BookBackgroundWork => field ??= new(this);
    private SaveReadiness SaveReadinessCheck => field ??= new(this);

    /// <summary>A read-aloud run held at Prepare, waiting on an analysis.</summary>
    private bool IsAnalysisOnlyPlay => IsReading && IsPreparing;

    /// <summary>
    /// A page never practised is new. Otherwise the SM-2 interval runs from the last take: a page
    /// heard at all counts one review, each take that heard nothing lowers the ease. Past its due
    /// time a page is due, and overdue once a further interval has gone by, unless it is a
    /// favourite or overdue may read as due.
    /// </summary>
    private static ReviewStatus ComputeReviewStatus(DateTimeOffset? lastConfirmedAtUtc, int transcriptsCompleted,
        DateTimeOffset now, bool isFavorite, int notHeardAttempts, bool skipOverdueOkay, Sm2Scheduler sm2)
    {
        if (lastConfirmedAtUtc is not { } last || transcriptsCompleted <= 0)
            return ReviewStatus.New;
        var interval = sm2.Interval(1, sm2.Ease(notHeardAttempts));
        var due = last + interval;
        if (now < due)
            return ReviewStatus.Scheduled;
        if (!isFavorite && !skipOverdueOkay && now >= due + interval)
            return ReviewStatus.Overdue;
        return ReviewStatus.Due;
    }

    /// <summary>
    /// Reads the open book's pages from the cloud again and takes their English translations onto
    /// the pages shown. False when no book is open or the read fails.
    /// </summary>
    private async Task<bool> EnsureTranscriptEnglishLoadedAsync()
    {
        if (SelectedBook is not { } book)
            return false;
        try
        {
            var fresh = (await _pages.GetForBookAsync(book.Id)).ToDictionary(p => p.Id);
            foreach (var page in Pages.ToList())
                if (fresh.TryGetValue(page.Id, out var cloud))
                    page.EnglishTranslation = cloud.EnglishTranslation;
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Reading the book's pages again failed");
            return false;
        }
    }

    /// <summary>Takes the current page's saved take into <see cref="ResultsByPageId"/> and ends a play's Prepare wait.</summary>
    private void RequestPlayScoreFilesReload()
    {
        if (CurrentPage is not { } page)
            return;
        ResultsByPageId = new Dictionary<Guid, PageRecording?>(ResultsByPageId) { [page.Id] = RecordingStore.LoadResult(page.Id) };
        _vm.IsPreparing = false;
        OnPropertyChanged(nameof(IsPreparing));
    }

    /// <summary>Marks as spoken the characters of the sentences the page's saved take was heard through.</summary>
    private async Task PreseedFollowAlongSelectionHighlightAsync(Guid pageId)
    {
        var saved = await Task.Run(() => RecordingStore.LoadResult(pageId));
        if (saved is null || CurrentPage?.Id != pageId || saved.ReferenceText != (ReferenceText ?? ""))
            return;
        var end = 0;
        foreach (var sentence in PageRecording.SplitSentences(saved.ReferenceText).Take(saved.SentencesHeardThrough))
            end = saved.ReferenceText.IndexOf(sentence, end, StringComparison.Ordinal) + sentence.Length;
        for (var i = 0; i < ReadingChars.Count; i++)
            ReadingChars[i].IsSpoken = i < end;
    }

    /// <summary>Puts the planned result on the current page: its saved take's score, or a score of the loaded take.</summary>
    private async Task LoadAndApplyPlanAsync(string? imageFile, PageListeningPlan plan)
    {
        if (CurrentPage is not { } page)
            return;
        if (plan == PageListeningPlan.ShowSaved && RecordingStore.LoadResult(page.Id) is { } saved)
        {
            OverallScorePct = saved.ScorePct;
            OverallEmoji = Emoji(saved.ScorePct);
            OverallMessage = $"Saved reading of {saved.SavedAt.ToLocalTime():g}: {saved.ScorePct:0}%, {saved.Correct} of {saved.Expected} read right.";
            ResultTitle = OverallEmoji;
            ResultFeedback = OverallMessage;
            HasResult = true;
        }
        else if (plan == PageListeningPlan.Score && imageFile is not null)
        {
            // Scored for the page only: the take is already saved with its reading.
            try
            {
                var result = await _asr.TranscribeAsync(imageFile, SelectedBook?.Language);
                if (!ReferenceEquals(page, CurrentPage))
                    return;
                TranscriptSegments = result.Segments is { Count: > 0 } segments ? segments
                    : string.IsNullOrWhiteSpace(result.Text) ? [] : [new TranscriptSegment(result.Text!, TimeSpan.Zero, TimeSpan.Zero)];
                CompareResult = ReadingComparer.Compare(ReferenceText, TranscriptSegments, CharCount(ReferenceText, attempt: false));
                ApplyComparison(CompareResult);
            }
            catch (Exception ex)
            {
                ReportTranscriptionFailure(ex, "Scoring the loaded take {File} failed", imageFile);
            }
        }
    }

    /// <summary>
    /// Notes each page a saved take read in <see cref="RecordingStore"/>: the page on show, or each
    /// page a whole-book take reached, with how far through its sentences it was heard.
    /// </summary>
    private void RecordPageTakes(CompareOutcome result, string? audioPath, Guid? bookId)
    {
        var wholeBook = Mode == ReadingMode.WholeBook;
        List<Page> pages = wholeBook ? Pages.Where(p => !p.Skipped).ToList() : CurrentPage is { } current ? [current] : [];
        var start = 0;
        foreach (var page in pages)
        {
            var text = page.ReferenceText ?? "";
            var count = CharCount(text, attempt: false);
            var units = result.Alignment.Where(a => a.ReferenceIndex >= start && a.ReferenceIndex < start + count).ToList();
            var pageStart = start;
            start += count;
            if (wholeBook && !units.Any(u => u.Kind != AlignmentType.Missed))
                continue;
            var sentences = PageRecording.SplitSentences(text);
            int offset = 0, heardThrough = 0, heardClear = 0;
            for (var i = 0; i < sentences.Count; i++)
            {
                var size = CharCount(sentences[i], attempt: false);
                var inSentence = units.Where(u => u.ReferenceIndex - pageStart >= offset && u.ReferenceIndex - pageStart < offset + size).ToList();
                offset += size;
                if (inSentence.Any(u => u.Kind != AlignmentType.Missed)) heardThrough = i + 1;
                if (inSentence.Count > 0 && inSentence.All(u => u.Kind != AlignmentType.Missed)) heardClear++;
            }
            var score = new ReadingScorer().Summarize(units);
            try
            {
                RecordingStore.Save(new PageRecording
                {
                    PageId = page.Id,
                    BookId = bookId,
                    RecordingRole = wholeBook ? PracticeRecordingRole.WholeBook : PracticeRecordingRole.BookPage,
                    AudioPath = audioPath ?? "",
                    SavedAt = DateTimeOffset.Now,
                    ReferenceText = text,
                    Language = ReadingComparer.LanguageOf(text),
                    UnitCount = count,
                    SentenceCount = sentences.Count,
                    SentencesHeardThrough = heardThrough,
                    SentencesHeardClear = heardClear,
                    ScorePct = score.ScorePct,
                    Correct = score.Correct,
                    Expected = score.Expected,
                });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "The take of page {Page} could not be noted", page.PageNumber);
            }
        }
    }

    /// <summary>The reading's side of the background analyses in <see cref="IReadingAnalysisRegistry"/>.</summary>
    private sealed class ReadingBackgroundWork(ReadingViewModel o)
    {
        public event Action? AnalysesChanged
        {
            add => o._analyses.Changed += value;
            remove => o._analyses.Changed -= value;
        }

        /// <summary>The newest refresh pass the reading has started.</summary>
        public int AnalysisRefreshGeneration => Volatile.Read(ref o.analysisRefreshGeneration);

        /// <summary>True while an analysis is still saving: a scan now would miss its take.</summary>
        public bool RecordingsTooFreeToScan => o._analyses.Active.Count > 0;

        /// <summary>The takes of the open book are the ones graded.</summary>
        public bool ShouldGradePracticeModes(Guid? bookId) => bookId is not null && bookId == o.SelectedBook?.Id;

        /// <summary>True when the pass must stop: nothing was loaded, a newer pass began, or a save is in flight.</summary>
        public bool DeliverUnlessTooFree(int generation, int currentGeneration, List<PageRecording>? recordings, bool tooFreeToScan) =>
            recordings is null || generation != currentGeneration || tooFreeToScan;

        /// <summary>Scoring units of the page's text, as its takes are scored.</summary>
        public int ChosenScoreUnitChars => CharCount(o.ReferenceText, attempt: false);

        public int ChosenScoreSentenceChars => PageRecording.SplitSentences(o.ReferenceText).Count;
    }

    /// <summary>Waits for a page's saves still in flight.</summary>
    private sealed class SaveReadiness(ReadingViewModel o)
    {
        private static readonly TimeSpan Longest = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Waits up to ten seconds while an analysis of the page is still saving. True when one still
        /// is, so its own completion picks the page up.
        /// </summary>
        public async Task<bool> AwaitSaveReadinessAsync(Guid pageId)
        {
            var waited = System.Diagnostics.Stopwatch.StartNew();
            while (o._analyses.Active.Any(job => job.PageId == pageId))
            {
                if (waited.Elapsed >= Longest)
                    return true;
                await Task.Delay(200);
            }
            return false;
        }
    }
}
