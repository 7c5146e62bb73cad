/*
 * Records a reading of the current page, or in whole-book mode of every page not skipped, then
 * transcribes it, aligns the transcript with the reference text, scores it and shows the result. A
 * take that is not practice is also saved as a session with its audio, and then comprehension
 * questions are generated for it. StartRecordingAsync either starts live recognition or records to
 * a file and writes a JSON note beside the file. StopRecordingAsync fills TranscriptSegments and
 * hands off to ScoreTakeAsync, which may call SaveTakeAsync and StartComprehensionAsync. The note
 * is deleted when a take finds no speech, ends as practice, is saved or is abandoned, so a note
 * left on disk marks a take that LoadUnfinishedRecording can offer and
 * RecoverUnfinishedRecordingAsync can replay through the same scoring path. The rest covers page
 * loading, per-character pinyin, the karaoke highlight that follows the voice, and text
 * suggestions.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using AlmeBex.Core.Analytics;
using AlmeBex.Core.Threading;
using AlmeBex.Core.Audio.Pitch;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.CloudBackend.Oral;
using AlmeBex.Core.Models;
using AlmeBex.Core.Recording;
using AlmeBex.Core.Text.Lexicon;
using AlmeBex.Core.Text.Segmentation;
using AlmeBex.Core.Voice;
using AlmeBex.Services;

namespace AlmeBex.ViewModels;

/// <summary>
/// The reading take: record the page (or the whole book) → transcribe → align with the page
/// text → score, save the scored session with its recording, and recover a take that was
/// never finished.
/// </summary>
public partial class ReadingViewModel
{
    /// <summary>
    /// Speed labels; OnReadAloudSpeedChanged clamps SpeedIndex to 0..3 so that it always indexes
    /// this array.
    /// </summary>
    private static readonly string[] SpeedRates = ["0.75x", "1.00x", "1.25x", "1.50x"];
    private static readonly double[] GapSecondsValues = [0.5, 1.0, 1.5, 2.0, 3.0, 4.0, 5.0];
    private const int PushedLevelBarCount = InputLevelBarCount;

    private ReadingVmProperties _vm = null!;
    private ReadAloudSession _speaker = null!;
    private readonly LiveReadingSession _live;
    private readonly VoiceWatchTracker _voiceWatch;
    private readonly OnceAlerter _voiceAlerter = new();
    /// <summary>
    /// Created on first read through the `field ??=` backing field and bound to this view model, so
    /// nothing is built until page images are recovered.
    /// </summary>
    private PageImageRecovery _imageRecovery => field ??= new(this);
    private readonly RestartThrottle _audioRestart = new();
    private readonly Stopwatch _echoClock = Stopwatch.StartNew();
    private DispatcherQueue _dispatcher => _ui;
    private DispatcherQueueTimer _inputLevel { get => _levelTimer!; set => _levelTimer = value; }
    private DispatcherQueueTimer? _advanceTimer;
    private double[]? _pushedInputLevelBars;
    private int _callerBaseDelayMs;
    private long _echoGraceStart = -1;
    private bool _echoVerdictGrace;
    private double _heardHoldRemaining;
    private List<CharAlignment>? _pendingEchoResults;
    /// <summary>
    /// Holds the generated questions as a plain object; OnComprehensionAnswered acts only when it
    /// is a list of ComprehensionItem, in the same order as _comprehensionQuestions.
    /// </summary>
    private object? _comprehensionQuery;
    private bool _comprehensionStarted;
    private object? _pendingAdvanceComprehension;
    private int _completedReads;
    private bool _soundSuppressed;
    private bool _soundMissingShown;
    private string? _soundSuppressedActiveCue;
    private bool _suggestOpen;
    private bool _turnedDuringRead;
    private bool cut;
    /// <summary>
    /// A one-shot request from LoadAsync(Guid): it is matched against book ids and shared-source
    /// ids, then cleared so that a later reload does not jump back to that book.
    /// </summary>
    private Guid? _preselectBookId;
    /// <summary>
    /// Set only after a successful save. The comprehension answers and ConfirmAndDeleteReadingAsync
    /// both use it; it is null when nothing has been saved or the reading was deleted.
    /// </summary>
    private Guid? _lastSessionId;
    /// <summary>
    /// Stamped when recording starts, and restored from the note on recovery, so the saved session
    /// keeps the time the take began rather than the time it was saved.
    /// </summary>
    private DateTimeOffset _takeStartedAt;
    /// <summary>
    /// The path of the note for the take in progress, or null when there is none or writing it
    /// failed. LoadUnfinishedRecording skips this path so that a live take is never offered for
    /// recovery.
    /// </summary>
    private string? _unfinishedSidecar;
    private readonly IBadgeRepository? _badges;

    [NotifyPropertyChangedFor(nameof(CanGoPrev), nameof(CanGoNext))]
    [ObservableProperty] private int currentPageIndex = -1;
    [ObservableProperty] private double advanceProgress;
    [ObservableProperty] private bool isPending;
    [ObservableProperty] private string? bookPositionText;
    [ObservableProperty] private string? modeReason;
    [ObservableProperty] private string? recordingSaved;
    [ObservableProperty] private string? referenceText;
    [ObservableProperty] private string? resultTitle;
    [ObservableProperty] private string? resultFeedback;
    [ObservableProperty] private bool scoredButIncomplete;
    [ObservableProperty] private bool showMicMessage;
    [ObservableProperty] private bool showReadingCard;
    [ObservableProperty] private string? suggestContext;
    [ObservableProperty] private string? suggestStatus;
    [ObservableProperty] private string? suggestText;
    [ObservableProperty] private string? suggestedFileName;
    [ObservableProperty] private string nudgeKeyInput = "";
    [ObservableProperty] private string? toneStatus;
    [ObservableProperty] private ToneAnalysis? toneAnalysis;
    [ObservableProperty] private EchoUnit echoUnit = EchoUnit.Sentence;
    /// <summary>
    /// 1.0 is size level 0; SetTypeScale sets 1 + 0.1 × level, so level 3 gives 1.3 and level -2
    /// gives 0.8.
    /// </summary>
    [ObservableProperty] private double typeScale = 1.0;
    [ObservableProperty] private double reportCoveredPageStart;
    [ObservableProperty] private int pageMaskMode;
    [ObservableProperty] private ReadingSubmitKind submitKind;

    /// <summary>
    /// Empty until a transcription finishes; ScoreTakeAsync treats an empty list, or one with only
    /// blank text, as no speech.
    /// </summary>
    private IReadOnlyList<TranscriptSegment> TranscriptSegments { get; set; } = [];
    private CompareOutcome? CompareResult { get; set; }
    private AttemptPhase Phase { get; set; }
    private IReadOnlyList<double> AppVoicePeaks { get; set; } = [];
    private string? LastReport { get; set; }
    private int HighlightEnd { get; set; }
    private int CurrentCharIndex { get; set; } = -1;
    private int SelectionStart { get; set; } = -1;
    private int SelectionEnd { get; set; } = -1;
    private bool SelectionWasRead { get; set; }
    private float PushedRms { get; set; }
    private float PushedZcr { get; set; }
    private float PushedSpectralActivity { get; set; }
    private bool ShowPushedHint => NoSoundDetected;
    private string? QuietMicContext { get; set; }
    private bool IsSourceBook => false;
    private bool IsRealtimeScoringActive => IsLiveMode && IsRecording;
    private ReadAloudMode ReadAloudMode => IsEchoRead ? ReadAloudMode.EchoWord : ReadAloudMode.PageRead;
    /// <summary>
    /// Rebuilt from Pages on every read, so it always reflects the current Skipped flags.
    /// </summary>
    private IReadOnlySet<int> IgnoredPageNumbers => Pages.Where(p => p.Skipped).Select(p => p.PageNumber).ToHashSet();
    private int KaraokeIndex { get => KaraokeModeIndex; set => KaraokeModeIndex = value; }
    private Page? SelectedPage { get => CurrentPage; set => CurrentPage = value; }
    /// <summary>
    /// Practice (Ungraded) time goes to one usage timer and every other mode to the test timer.
    /// </summary>
    private ScreenUsageTimer ReadingScreenUsage => Mode == ReadingMode.Ungraded ? _practiceTask : _testTask;
    private static class BookLanguageOptions { public const string Japanese = "ja"; }
    private sealed record ReportPresentation(ObservableCollection<ReportLineVm> ReportLines);
    private ReportPresentation ReadingReportPresentation => new(_reportLines);
    public ObservableCollection<ReadingMode> Modes { get; } = [ReadingMode.Ungraded, ReadingMode.Graded, ReadingMode.WholeBook, ReadingMode.EchoGraded];
    public int TypeScaleLevel => _appearance.SizeStep;
    /// <summary>
    /// Size steps run from -2 to 5; these two bounds drive the enablement of the increase and
    /// decrease commands.
    /// </summary>
    public bool CanIncreaseTextSize => TypeScaleLevel < 5;
    public bool CanDecreaseTextSize => TypeScaleLevel > -2;
    public bool CanStopReading => IsReading || _speaker.IsActive;
    /// <summary>
    /// Seconds to whole milliseconds, with the fraction truncated: 1.5 s gives 1500.
    /// </summary>
    public int ReadingEchoGapMs => (int)(EchoGapSeconds * 1000);
    /// <summary>
    /// Recording needs a microphone, a page and no take already recording or being transcribed.
    /// </summary>
    public bool CanStartRecording => !IsMicrophoneMissing && !IsRecording && !IsTranscribing && CurrentPage is not null;
    public bool CanStopRecording => IsRecording;

    public event EventHandler? PageImageReady;
    public event EventHandler<string>? PageImageLoadFailed;

    private static class ReadingUsageTasks { public const string ScoreReading = "score_reading"; public const string Record = "record"; }
    private static class StudyTask { public const string ModeCompute = "compute"; public const string ModeIncludeWait = "include_wait"; }

    // ----- Loading ------------------------------------------------------

    public Task LoadAsync(Guid bookId)
    {
        // Stored before the load so that LoadAsync can pick this book, or the reader's shared copy
        // of it.
        _preselectBookId = bookId;
        return LoadAsync();
    }

    public async Task LoadAsync()
    {
        IsLoadingBooks = true;
        ErrorMessage = null;
        try
        {
            var books = await _books.GetForCurrentUserAsync();
            // Books flagged IsListLike are left out of the reading picker.
            Books = new ObservableCollection<Book>(books.Where(b => !b.IsListLike));
            // A teacher's book (an assignment's) opens as the reader's shared copy of it.
            var pick = Books.FirstOrDefault(b => b.Id == _preselectBookId || b.SharedSourceBookId == _preselectBookId) ?? SelectedBook ?? Books.FirstOrDefault();
            _preselectBookId = null;
            // When the pick is the book already selected, assigning it would raise no change and
            // OnSelectedBookChanged would not run, so the pages are loaded directly here.
            if (ReferenceEquals(pick, SelectedBook)) await LoadPagesAsync(pick);
            else SelectedBook = pick;
            // Checked on each load so that a microphone plugged in later clears the message.
            IsMicrophoneMissing = !_audio.CanRecord;
            // Runs last, after the book list exists, so a found take can be matched to its book.
            LoadUnfinishedRecording();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Loading the reading books failed");
            ErrorMessage = ex.Message;
        }
        finally { IsLoadingBooks = false; }
    }

    /// <summary>
    /// Fire-and-forget; a null book clears the page list.
    /// </summary>
    partial void OnSelectedBookChanged(Book? value) => _ = LoadPagesAsync(value);

    private async Task LoadPagesAsync(Book? book)
    {
        // A null book loads an empty list, which empties the pages without showing the "no pages"
        // message.
        var result = await _pageLoads.LoadAsync(async ct => book is null ? [] : await _pages.GetForBookAsync(book.Id, ct));
        // Any status other than Published, or a null value, leaves the current page list
        // untouched.
        if (result.Status != LatestOnlyLoadStatus.Published || result.Value is null) return;
        _pageList.Clear();
        foreach (var p in result.Value.OrderBy(p => p.PageNumber)) _pageList.Add(p);
        NoPagesMessage = book is not null && _pageList.Count == 0 ? Ls.Str("noPages") : null;
        // The index is set first; assigning SelectedPage then runs OnCurrentPageChanged, which
        // recomputes the index from Pages.IndexOf.
        CurrentPageIndex = _pageList.Count > 0 ? 0 : -1;
        SelectedPage = _pageList.FirstOrDefault();
        WarmPageImages();
        // Raised after the list is refilled so that bindings see the final contents.
        OnPropertyChanged(nameof(Pages));
    }

    partial void OnCurrentPageChanged(Page? value)
    {
        ReferenceText = value?.ReferenceText;
        _readingChars.Clear();
        // A null page gives empty text, so the character list ends up empty.
        var text = value?.ReferenceText ?? "";
        // A Chinese page (by its own text: an imported book's language may be undetermined) shows pinyin.
        var pinyin = _pinyin.IsAvailable && ReadingComparer.LanguageOf(text) == "zh" ? CharReadings(text) : null;
        // One ReadingChar per UTF-16 unit, so a surrogate pair becomes two entries. Index is the
        // position in the page text, which FollowVoice, WordAround and SpeakWordAt use to map
        // back.
        for (var i = 0; i < text.Length; i++)
            _readingChars.Add(new ReadingChar { Text = text[i].ToString(), IsLineBreak = text[i] == '\n', IsHighlightable = char.IsLetterOrDigit(text[i]), Index = i, Pinyin = pinyin?[i] });
        _vm.ReadingChars = _readingChars;
        ClearEchoAid();
        // Kept in step even when the page is set directly rather than through LoadPagesAsync; it
        // is -1 for no page.
        CurrentPageIndex = value is null ? -1 : Pages.IndexOf(value);
        CurrentImageUrl = null;
        PageImageError = null;
        if (value is not null) ApplyImageError(value);
        StartRecordingCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(HasCurrentPage));
        // Only a real page counts as a whole-book page turn.
        if (value is not null) TrackWholeBookPageTurn(value);
    }

    /// <summary>Each character's pinyin, from the readings of the words the pinyin index finds in the text's Han runs.</summary>
    private string?[] CharReadings(string text)
    {
        // Same length as the text; every position outside a Han run stays null.
        var readings = new string?[text.Length];
        var index = PinyinIndex.FromService(_pinyin);
        for (var start = 0; start < text.Length;)
        {
            var end = start;
            while (end < text.Length && !char.IsSurrogate(text[end]) && Scripts.IsHan(new Rune(text[end]))) end++;
            // A character that is not Han starts no run; the scan moves past it one position at a
            // time.
            if (end == start) { start++; continue; }
            var at = start;
            // The index splits the run into dictionary words in order, and `at` walks the text
            // position of each word.
            foreach (var (word, reading) in index.Words(text[start..end]))
            {
                var syllables = reading?.Split(' ') ?? [];
                for (var k = 0; k < word.Length; k++)
                    readings[at + k] = syllables.Length == word.Length ? syllables[k] : k == 0 ? reading : null;
                at += word.Length;
            }
            start = end;
        }
        return readings;
    }

    partial void OnIsRecordingChanged(bool value)
    {
        // The CanExecute state of the record and mode-switch commands depends on IsRecording, so
        // all of them are re-queried whenever it flips.
        StartRecordingCommand.NotifyCanExecuteChanged();
        StopRecordingCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(IsNotRecording));
        OnPropertyChanged(nameof(CanToggleLiveMode));
        NotifyModeFeatures();
        SetPracticeModeCommand.NotifyCanExecuteChanged();
        SetScoringModeCommand.NotifyCanExecuteChanged();
        SetWholeBookModeCommand.NotifyCanExecuteChanged();
        SetEchoReadModeCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsMicrophoneMissingChanged(bool value) => ShowMicMessage = value;

    private async Task NormalizeThenShowAsync(Page page)
    {
        // A page without an image path shows nothing and raises no event.
        if (page.ImageBlobPath is not { Length: > 0 } blob) return;
        try
        {
            var url = await _imageCache.GetDisplayUriAsync(blob);
            // The reader may have turned the page during the await; a URL for a page that is no
            // longer current is dropped.
            if (!ReferenceEquals(page, CurrentPage)) return;
            ApplyImageUrl(page, url);
            PageImageReady?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Page image {Blob} could not be shown", blob);
            // The user sees a fixed message, while the exception text goes out through
            // PageImageLoadFailed.
            PageImageError = "The page picture could not be loaded.";
            PageImageLoadFailed?.Invoke(this, ex.Message);
        }
    }

    // ----- Recording → transcribe → align → score -----------------------

    [RelayCommand(CanExecute = nameof(CanStartRecording))]
    private async Task StartRecordingAsync()
    {
        // A take needs both a page and a book; without either the command does nothing.
        if (CurrentPage is not { } page || SelectedBook is not { } book) return;
        ClearResult();
        ClearReaderUx();
        // Stamped before recording begins so that the note written below carries the same start
        // time.
        _takeStartedAt = DateTimeOffset.Now;
        try
        {
            // Live recognition is used only when live mode is on and the recognizer supports it.
            // That path records no file and writes no note, so a live take cannot be recovered.
            if (IsLiveMode && _asr.SupportsLiveRecognition)
                await _live.StartAsync(book.Language, null);
            else
            {
                _recordingSession = await _audio.StartRecordingAsync();
                // The note goes down as soon as the file exists, so a crash mid-take still leaves
                // something to recover.
                WriteUnfinishedSidecar(book, page, _recordingSession.FilePath);
                // An echo take is the pass's capture of this page until it is saved.
                if (Mode == ReadingMode.EchoGraded)
                    (_echoPass ??= new EchoPass { Book = book, Language = book.Language, Unit = CurrentEchoUnit.ToString().ToLowerInvariant() })
                        .Current = new EchoPageCapture { Page = page, Session = _recordingSession };
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Recording could not start");
            // Availability is re-checked so the error can tell a missing microphone from any other
            // failure.
            IsMicrophoneMissing = !_audio.CanRecord;
            ErrorMessage = IsMicrophoneMissing ? Ls.Str("micMissing") : ex.Message;
            return;
        }
        // This state is set only after recording has started, so a failed start leaves the view
        // idle.
        _practiceRecording = Mode == ReadingMode.Ungraded;
        Phase = AttemptPhase.Reading;
        IsRecording = true;
        _testTaskMode = StudyTask.ModeIncludeWait;
        BeginTask(ReadingScreenUsage, ReadingUsageTasks.Record, Mode.ToString());
        ShowInputLevel = true;
        StartInputLevelMeter();
        SetStatus(Ls.Str("recording"));
    }

    [RelayCommand(CanExecute = nameof(CanStopRecording))]
    private async Task StopRecordingAsync()
    {
        // Guards a second stop, such as a double tap, from running the transcription twice.
        if (!IsRecording) return;
        IsRecording = false;
        ShowInputLevel = false;
        StopInputLevelMeter();
        Phase = AttemptPhase.Transcribing;
        IsTranscribing = true;
        SetStatus(Ls.Str("transcribing"));
        string? audioPath = null;
        try
        {
            TranscriptResult? result;
            if (_live.IsActive)
                result = await _live.StopAsync();
            else
            {
                // The field is cleared before the awaits so that AbandonReadingAttemptIfUnfinished
                // cannot cancel a session that is already stopping.
                var session = _recordingSession!;
                _recordingSession = null;
                audioPath = await session.StopAsync();
                await session.DisposeAsync();
                result = await _asr.TranscribeAsync(audioPath, SelectedBook?.Language);
            }
            // In live mode this stays null, so the session is saved without a recording.
            _lastAudioPath = audioPath;
            // Timed segments are preferred; failing that, non-blank text becomes one segment with
            // zero times; otherwise the list is empty, which ScoreTakeAsync reports as no speech.
            TranscriptSegments = result?.Segments is { Count: > 0 } segs
                ? segs
                : string.IsNullOrWhiteSpace(result?.Text) ? [] : [new TranscriptSegment(result!.Text!, TimeSpan.Zero, TimeSpan.Zero)];
            await ScoreTakeAsync(audioPath);
        }
        catch (Exception ex)
        {
            ReportTranscriptionFailure(ex, "Transcribing the reading of page {Page} failed", CurrentPage?.PageNumber ?? 0);
        }
        finally
        {
            IsTranscribing = false;
            Phase = AttemptPhase.Idle;
            // Restores idle state whether scoring succeeded or threw.
            _testTaskMode = StudyTask.ModeCompute;
        }
    }

    private async Task ScoreTakeAsync(string? audioPath)
    {
        // With nothing heard there is nothing to recover either, so the note is removed.
        if (TranscriptSegments.Count == 0 || TranscriptSegments.All(s => string.IsNullOrWhiteSpace(s.Text)))
        {
            SetStatus(Ls.Str("noSpeech"));
            DeleteUnfinishedSidecar();
            return;
        }
        // Whole-book takes are compared against the joined text of all pages not skipped.
        var reference = Mode == ReadingMode.WholeBook ? WholeBookText() : ReferenceText;
        // The expected unit count is whitespace-separated words for English ("The cat sat." gives
        // 3) and letters or digits otherwise ("你好，世界" gives 4).
        var total = CharCount(reference, attempt: false);
        CompareResult = ReadingComparer.Compare(reference, TranscriptSegments, total);
        ApplyComparison(CompareResult);
        // A null comparison clears the result and keeps the note on disk.
        if (CompareResult is null) return;
        CompleteTask(ReadingScreenUsage, ReadingUsageTasks.ScoreReading, Mode.ToString());
        if (Mode == ReadingMode.WholeBook) BuildWholeBookRows(CompareResult);
        // Practice takes are shown but never saved; their note is deleted so they are not offered
        // for recovery.
        if (Mode == ReadingMode.Ungraded)
        {
            IsPracticeResult = true;
            PracticeEmoji = Emoji(CompareResult.Score.ScorePct);
            PracticeMessage = Ls.Format("practiceDone", CompareResult.Score.Correct, CompareResult.Score.Expected);
            DeleteUnfinishedSidecar();
            SetStatus(null);
            return;
        }
        // SaveTakeAsync catches its own failures, so the comprehension questions are generated
        // even when saving fails.
        await SaveTakeAsync(reference!, CompareResult.Transcript, audioPath);
        await StartComprehensionAsync(reference!);
    }

    // ----- Comprehension check (post-read 自查 row) ---------------------

    /// <summary>Questions on the text just read, shown under the score for the reader to answer.</summary>
    private async Task StartComprehensionAsync(string text)
    {
        // Each call bumps the generation; a slower, older call sees the mismatch after its await
        // and leaves the newer state alone.
        var generation = ++_comprehensionGeneration;
        ClearComprehension();
        ComprehensionChecked = false;
        ComprehensionScoreText = null;
        ComprehensionMessage = "Making questions about what you read...";
        IsComprehensionLoading = true;
        HasComprehension = true;
        try
        {
            var items = await _comprehension.GenerateAsync(text, SelectedBook?.Language ?? ReadingComparer.LanguageOf(text), "en",
                bookTitle: SelectedBook?.Title);
            if (generation != _comprehensionGeneration) return;
            // Kept so that answers can be matched back to the items by index.
            _comprehensionQuery = items;
            foreach (var item in items)
            {
                var question = new ComprehensionQuestionVm(item);
                question.PropertyChanged += OnComprehensionAnswered;
                _comprehensionQuestions.Add(question);
            }
            // An empty question list hides the section.
            HasComprehension = items.Count > 0;
            ComprehensionMessage = "Choose an answer to each question.";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The comprehension questions could not be made");
            // A failure from a call that has been superseded changes nothing visible.
            if (generation == _comprehensionGeneration) HasComprehension = false;
        }
        finally
        {
            if (generation == _comprehensionGeneration) IsComprehensionLoading = false;
        }
    }

    /// <summary>Keeps the running score of the answers; once all are answered they are saved with the reading.</summary>
    private void OnComprehensionAnswered(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The handler reacts only when a question's ShowOutcome changes.
        if (e.PropertyName != nameof(ComprehensionQuestionVm.ShowOutcome) || _comprehensionQuery is not IReadOnlyList<AlmeBex.Core.Comprehension.ComprehensionItem> items) return;
        // Each answer is paired with the question view model at the same index, which relies on
        // both lists being built in the same order.
        var answers = items.Select((item, i) => item with { SelectedIndex = _comprehensionQuestions[i].SelectedIndex }).ToList();
        var score = new AlmeBex.Core.Comprehension.ComprehensionScore
        {
            Total = answers.Count, Answered = answers.Count(a => a.IsAnswered), Correct = answers.Count(a => a.IsCorrect),
        };
        ComprehensionScoreText = $"{score.Correct} of {score.Total} right" + (score.IsComplete ? "." : $", {score.Skipped} to answer.");
        // Answers are saved once per question set, because StartComprehensionAsync resets
        // ComprehensionChecked.
        if (!score.IsComplete || ComprehensionChecked) return;
        ComprehensionChecked = true;
        // Nothing is saved when no session exists to attach the answers to; the save is
        // fire-and-forget.
        if (_lastSessionId is { } id) _ = SaveComprehensionAsync(id, answers);
    }

    private async Task SaveComprehensionAsync(Guid sessionId, IReadOnlyList<AlmeBex.Core.Comprehension.ComprehensionItem> answers)
    {
        // A failure is only logged; the on-screen score stays.
        try { await _sessions.SaveComprehensionAsync(sessionId, answers); }
        catch (Exception ex) { _logger.LogWarning(ex, "The comprehension answers could not be saved"); }
    }

    /// <summary>Saves the scored take as a reading session with its analysis and recording.</summary>
    private async Task SaveTakeAsync(string reference, string transcript, string? audioPath)
    {
        var book = SelectedBook;
        // Whole-book takes are saved without a page id.
        var job = new ReadingAnalysisJob { BookId = book?.Id, PageId = Mode == ReadingMode.WholeBook ? null : CurrentPage?.Id, BookTitle = book?.Title ?? "", AudioPath = audioPath ?? "", Owner = this };
        // Begin is paired with Complete in the finally block, which reports whether the save
        // succeeded.
        _analyses.Begin(job);
        var saved = false;
        try
        {
            IsUploading = true;
            var result = await new OralReadAloudSaver(_sessions, _badges).SaveReadAloudAsync(
                reference, transcript, ReadingComparer.LanguageOf(reference), _auth.CurrentUserId ?? Guid.Empty, book?.Id,
                Environment.MachineName, AppInfo.Version, _takeStartedAt, CancellationToken.None,
                audioPath is null ? null : async (id, ct) =>
                {
                    await using var audio = File.OpenRead(audioPath);
                    await _sessions.AttachRecordingAsync(id, audio, "audio/wav", ct);
                }, captureKind: Mode switch { ReadingMode.EchoGraded => "echo", ReadingMode.WholeBook => "whole-book", _ => null },
                segments: TranscriptSegments, echoUnit: _echoPass?.Unit);
            _lastSessionId = result.SessionId;
            // Live takes have no audio path, so this records whether a recording went up with the
            // session.
            _lastAudioPersisted = audioPath is not null;
            saved = true;
            // An echo capture joins the pass only after its session is saved, and the report is
            // offered with the running page count.
            if (Mode == ReadingMode.EchoGraded && _echoPass is { Current: { } capture } pass)
            {
                pass.Pages.Add(capture);
                pass.Current = null;
                OfferEchoReport(pass, pass.Pages.Count);
            }
            RecordPageTakes(CompareResult!, audioPath, book?.Id);
            RecordingSaved = Ls.Str("saved");
            SetStatus(Ls.Str("saved"));
            // The note is deleted only here, after success, so a failed save leaves the take
            // recoverable.
            DeleteUnfinishedSidecar();
            _ = _activity.RecordAsync("reading");
            _ = _review.MaybeAfterPeakSessionAsync(result.Score.ScorePct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Saving the reading failed");
            ErrorMessage = Ls.Str("saveFailed");
        }
        finally
        {
            IsUploading = false;
            _analyses.Complete(job, saved);
            // Raised on success and failure alike, because _lastSessionId may have changed.
            OnPropertyChanged(nameof(ShowDeleteLastReading));
        }
    }

    private void ApplyComparison(CompareOutcome? result)
    {
        // The list is cleared first so that a null result leaves no stale alignment.
        _charAlignments.Clear();
        if (result is null) { HasResult = false; return; }
        foreach (var a in result.Alignment) _charAlignments.Add(a);
        TranscriptText = result.Transcript;
        OverallScorePct = result.Score.ScorePct;
        OverallEmoji = Emoji(result.Score.ScorePct);
        // The message reads, for example, "85%: 17 of 20 read right, 2 missed, 1 read
        // differently." The percentage is rounded to a whole number, and zero counts are left out.
        OverallMessage = $"{result.Score.ScorePct:0}%: {result.Score.Correct} of {result.Score.Expected} read right"
            + (result.Score.Missed > 0 ? $", {result.Score.Missed} missed" : "")
            + (result.Score.Substituted > 0 ? $", {result.Score.Substituted} read differently" : "") + ".";
        ResultTitle = OverallEmoji;
        ResultFeedback = OverallMessage;
        HasResult = true;
        // Built from the same reference text that Compare was given, so the alignment indexes line
        // up.
        BuildReport(Mode == ReadingMode.WholeBook ? WholeBookText() : ReferenceText, result.Alignment, TranscriptSegments);
    }

    /// <summary>
    /// The attempt flag does not affect the count.
    /// </summary>
    private static int CharCount(string? text, bool attempt) =>
        string.IsNullOrEmpty(text) ? 0
        : ReadingComparer.LanguageOf(text) == "en"
            ? text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length
            : text.Count(char.IsLetterOrDigit);

    /// <summary>
    /// The newline separators count as no units under CharCount, so unit offsets across pages add
    /// up exactly.
    /// </summary>
    private string WholeBookText() => string.Join("\n", Pages.Where(p => !p.Skipped).Select(p => p.ReferenceText ?? ""));

    /// <summary>One row a page: the page's share of the whole-book alignment, scored.</summary>
    private void BuildWholeBookRows(CompareOutcome result)
    {
        WholeBookPages.Clear();
        // The running offset into the reference units. For pages of 10 and 8 units, page 1 takes
        // indexes 0–9 and page 2 takes 10–17.
        var start = 0;
        var scores = new Dictionary<int, double>();
        foreach (var page in Pages.Where(p => !p.Skipped))
        {
            var count = CharCount(page.ReferenceText, attempt: false);
            var units = result.Alignment.Where(a => a.ReferenceIndex >= start && a.ReferenceIndex < start + count).ToList();
            start += count;
            var summary = new AlmeBex.Core.Services.ReadingScorer().Summarize(units);
            // A page counts as read when any of its units is not Missed; unread pages get a row
            // but stay out of the scores.
            var read = units.Any(u => u.Kind != AlignmentType.Missed);
            if (read) scores[page.PageNumber] = summary.ScorePct;
            WholeBookPages.Add(new WholeBookPageRow
            {
                PageLabel = $"Page {page.PageNumber}",
                HasScore = read,
                ScorePct = summary.ScorePct,
                ScoreText = read ? $"{summary.ScorePct:0}%" : "",
                StatusText = read ? "" : "not read",
                DetailText = "",
            });
        }
        _wholeBookSavedPageNumbers = scores.Keys.ToList();
        _wholeBookEarlierScores = scores;
        HasWholeBookReport = WholeBookPages.Count > 0;
        WholeBookHeadline = $"{scores.Count} of {WholeBookPages.Count} pages read";
        WholeBookSummary = OverallMessage;
        WholeBookCaution = scores.Count < WholeBookPages.Count ? "Pages not read are left out of the score." : null;
    }

    private void AbandonReadingAttemptIfUnfinished()
    {
        // Both stops are fire-and-forget.
        if (_live.IsActive) _ = _live.StopAsync();
        if (_recordingSession is { } session)
        {
            // The abandoned session is cancelled, its note is deleted, and the field is cleared so
            // that StopRecordingAsync cannot use it.
            _recordingSession = null;
            session.TryCancel();
            _ = session.DisposeAsync().AsTask();
            DeleteUnfinishedSidecar();
        }
        // The meter is stopped only when a recording was running.
        if (IsRecording) { IsRecording = false; StopInputLevelMeter(); }
        Phase = AttemptPhase.Idle;
    }

    public async Task ConfirmAndDeleteReadingAsync(XamlRoot root)
    {
        if (_lastSessionId is not { } id) return;
        // Nothing happens unless the user presses Delete.
        if (!await ConfirmAsync(root, "Delete this reading?", "The reading and its recording will be removed.", "Delete")) return;
        try
        {
            await _sessions.DeleteAsync(id);
            _lastSessionId = null;
            ClearResult();
            SetStatus("The reading was deleted.");
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
        // Raised whether or not the delete succeeded.
        OnPropertyChanged(nameof(ShowDeleteLastReading));
    }

    private static async Task<bool> ConfirmAsync(XamlRoot root, string title, string body, string yes)
    {
        var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog { Title = title, Content = body, PrimaryButtonText = yes, CloseButtonText = "Cancel", XamlRoot = root };
        // Only the primary button confirms; Cancel or closing the dialog counts as no.
        return await dialog.ShowAsync() == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary;
    }

    // ----- Unfinished takes ---------------------------------------------

    private void WriteUnfinishedSidecar(Book book, Page page, string audioPath)
    {
        try
        {
            // The folder is created first because the note is written straight into it.
            Directory.CreateDirectory(_recordings.Folder);
            var record = new UnfinishedRecording
            {
                AudioFileName = audioPath,
                UserId = _user.UserId,
                BookId = book.Id,
                BookTitle = book.Title,
                Mode = Mode.ToString(),
                PageNumber = Mode == ReadingMode.WholeBook ? null : page.PageNumber,
                CapturedAt = DateTimeOffset.Now,
                AppVersion = AppInfo.Version,
                TakeStartedAt = _takeStartedAt,
            };
            // A random name with the store's prefix and extension, so the scan pattern in
            // LoadUnfinishedRecording matches it.
            _unfinishedSidecar = Path.Combine(_recordings.Folder,
                UnfinishedRecordingStore.FilePrefix + Guid.NewGuid().ToString("N") + UnfinishedRecordingSidecar.Extension);
            File.WriteAllText(_unfinishedSidecar, JsonSerializer.Serialize(record));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "The unfinished-take note could not be written");
            // The field is cleared so that nothing later tries to delete a note that was never
            // written.
            _unfinishedSidecar = null;
        }
    }

    private void DeleteUnfinishedSidecar()
    {
        TryDeleteFile(_unfinishedSidecar);
        // Once the field is cleared, later scans no longer skip that path.
        _unfinishedSidecar = null;
    }

    /// <summary>Finds the newest take of this reader that was never finished (its note is still there).</summary>
    private void LoadUnfinishedRecording()
    {
        // Reset first, so that finding nothing clears an earlier offer.
        _unfinished = null;
        var folder = _recordings.Folder;
        if (Directory.Exists(folder))
            foreach (var file in Directory.EnumerateFiles(folder, UnfinishedRecordingStore.FilePrefix + "*" + UnfinishedRecordingSidecar.Extension)
                         .Where(f => !string.Equals(f, _unfinishedSidecar, StringComparison.Ordinal))
                         .OrderByDescending(File.GetLastWriteTimeUtc))
            {
                try
                {
                    var record = JsonSerializer.Deserialize<UnfinishedRecording>(File.ReadAllText(file));
                    // Notes belonging to other users are skipped and left on disk.
                    if (record is null || record.UserId != _user.UserId) continue;
                    var audio = Path.Combine(folder, record.AudioFileName);
                    // A note whose audio is gone has nothing to replay, so it is deleted.
                    if (!File.Exists(audio)) { TryDeleteFile(file); continue; }
                    _unfinished = record with { AudioPath = audio, SidecarPath = file, IsWholeBook = record.PageNumber is null };
                    break;
                }
                catch (Exception ex) when (ex is JsonException or IOException) { _logger.LogWarning(ex, "Unreadable unfinished-take note {File}", file); }
            }
        HasUnfinishedRecording = _unfinished is not null;
        UnfinishedRecordingMessage = _unfinished is { } u ? Ls.Format("unfinished", u.BookTitle, u.CapturedAt.ToLocalTime()) : null;
        RecoverUnfinishedRecordingCommand.NotifyCanExecuteChanged();
    }

    private async Task RefreshRecordingsBadgeAsync(Task<int> facts)
    {
        // The rescan runs only when at least one note exists. Notes from any user count here.
        try { if (await facts > 0) Ui(LoadUnfinishedRecording); }
        catch (Exception ex) { _logger.LogWarning(ex, "Checking for unfinished takes failed"); }
    }

    private static class ReadingRecordingFacts
    {
        /// <summary>
        /// The folder is counted on the thread pool; a missing folder counts as 0.
        /// </summary>
        public static Task<int> ProbeAnalyzedFacts(IUnfinishedRecordingStore store) => Task.Run(() =>
            Directory.Exists(store.Folder)
                ? Directory.EnumerateFiles(store.Folder, UnfinishedRecordingStore.FilePrefix + "*" + UnfinishedRecordingSidecar.Extension).Count()
                : 0);
    }

    /// <summary>Transcribes the unfinished take and scores it against the page it was recorded for.</summary>
    [RelayCommand(CanExecute = nameof(HasUnfinishedRecording))]
    private async Task RecoverUnfinishedRecordingAsync()
    {
        if (_unfinished is not { } take) return;
        var book = Books.FirstOrDefault(b => b.Id == take.BookId);
        // The pages are awaited here so that the lookup below sees the new book's pages; the book
        // change also starts its own load through OnSelectedBookChanged.
        if (book is not null && !ReferenceEquals(book, SelectedBook))
        {
            SelectedBook = book;
            await LoadPagesAsync(book);
        }
        // A page that no longer exists, or a whole-book take, leaves the current page as it is.
        if (take.PageNumber is { } number && Pages.FirstOrDefault(p => p.PageNumber == number) is { } page) SelectedPage = page;
        // An unparseable mode falls back to Graded. Setting Mode runs OnModeChanged, which clears
        // any shown result and echo pass.
        Mode = Enum.TryParse<ReadingMode>(take.Mode, out var mode) ? mode : ReadingMode.Graded;
        // Older notes without TakeStartedAt use the capture time.
        _takeStartedAt = take.TakeStartedAt ?? take.CapturedAt;
        // The take adopts its note, so the scoring or saving steps delete it on success.
        _unfinishedSidecar = take.SidecarPath;
        IsTranscribing = true;
        SetStatus(Ls.Str("transcribing"));
        try
        {
            var result = await _asr.TranscribeAsync(take.AudioPath, book?.Language);
            TranscriptSegments = result.Segments is { Count: > 0 } s ? s
                : string.IsNullOrWhiteSpace(result.Text) ? [] : [new TranscriptSegment(result.Text!, TimeSpan.Zero, TimeSpan.Zero)];
            await ScoreTakeAsync(take.AudioPath);
        }
        catch (Exception ex) { ReportTranscriptionFailure(ex, "Recovering the unfinished take {File} failed", take.AudioPath); }
        finally { IsTranscribing = false; }
        // When the note survives (a failed transcription or save), _unfinishedSidecar still names
        // it, so this rescan skips it.
        LoadUnfinishedRecording();
    }

    public async Task ConfirmAndDiscardUnfinishedAsync(XamlRoot root)
    {
        if (_unfinished is not { } take) return;
        // Nothing is discarded unless the user confirms.
        if (!await ConfirmAsync(root, "Discard the unfinished reading?", UnfinishedDiscardConfirmBody, "Discard")) return;
        DiscardUnfinishedRecordingCommand.Execute(null);
        // A rescan after the discard offers the next-newest note, if any.
        LoadUnfinishedRecording();
    }

    // ----- Suggest a text fix / report text -----------------------------

    private void NotifySuggestState()
    {
        // This path always resets to a page-text suggestion and clears the reason.
        SubmitKind = ReadingSubmitKind.PageText;
        SuggestProposedText = SuggestText;
        SuggestReason = null;
        ShowSuggestDialog = _suggestOpen;
        SubmitSuggestCommand.NotifyCanExecuteChanged();
    }

    private void ClearReportEdit()
    {
        SuggestProposedText = null;
        SuggestReason = null;
        SuggestStatus = null;
    }

    /// <summary>
    /// Submitting needs the dialog open, a page-text kind and a current page; CanExecute is
    /// refreshed where _suggestOpen or the kind change.
    /// </summary>
    private bool CanSubmitSuggest => _suggestOpen && SubmitKind == ReadingSubmitKind.PageText && CurrentPage is not null;

    /// <summary>Sends the proposed page text for review by the book's manager.</summary>
    [RelayCommand(CanExecute = nameof(CanSubmitSuggest))]
    private async Task SubmitSuggestAsync()
    {
        // A blank proposal is ignored without a message.
        if (CurrentPage is not { } page || string.IsNullOrWhiteSpace(SuggestProposedText)) return;
        // The check compares the untrimmed text, so a copy that differs only by surrounding spaces
        // passes and is then sent trimmed.
        if (SuggestProposedText == page.ReferenceText) { SuggestStatus = "The text is unchanged."; return; }
        try
        {
            await _pageEdits.SubmitAsync(page.Id, SuggestProposedText.Trim(), SuggestReason?.Trim() ?? "");
            SetStatus(Ls.Str("suggestSent"));
            // The dialog closes only after a successful send; on failure it stays open showing the
            // error.
            CancelSuggest();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Submitting the text suggestion failed");
            SuggestStatus = ex.Message;
        }
    }

    public void RefreshWholeBookSubmission()
    {
        // Plain text: the title, the headline (or overall message), tab-separated page rows,
        // report lines, a blank line, then the transcript.
        var text = new StringBuilder();
        text.AppendLine(SelectedBook?.Title).AppendLine(WholeBookHeadline ?? OverallMessage);
        foreach (var row in WholeBookPages) text.AppendLine($"{row.PageLabel}\t{row.ScoreText}\t{row.StatusText}");
        foreach (var line in _reportLines) text.AppendLine($"{line.AccuracyText}\t{line.ReferenceText}");
        text.AppendLine().AppendLine(TranscriptText);
        SuggestText = text.ToString();
        // The file name carries a local timestamp to the minute.
        SuggestedFileName = $"reading-{DateTime.Now:yyyyMMdd-HHmm}.txt";
    }

    public void RefreshEchoSubmission()
    {
        // The last report is preferred, then the echo summary, then empty text.
        SuggestText = LastReport ?? EchoReadSummary ?? "";
        SuggestedFileName = $"echo-reading-{DateTime.Now:yyyyMMdd-HHmm}.txt";
    }

    [RelayCommand]
    private void OpenSubmitDialog(ReadingSubmitKind kind)
    {
        _suggestOpen = true;
        // Unlike NotifySuggestState, this keeps the kind the caller passed.
        SubmitKind = kind;
        SuggestProposedText = SuggestText;
        ShowSuggestDialog = true;
        SubmitSuggestCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void DismissReadingNudges()
    {
        NudgeKeyInput = "";
        CancelSuggest();
    }

    [RelayCommand]
    private void BuildReport(int charIndex)
    {
        // Indexes out of range do nothing. The three-argument BuildReport called from
        // ApplyComparison is a separate overload.
        if (charIndex >= 0 && charIndex < ReadingChars.Count) OnReadingCharTapped(ReadingChars[charIndex]);
    }

    /// <summary>Tells how the reference unit at <paramref name="unitIndex"/> (its ReferenceIndex) was read.</summary>
    [RelayCommand]
    private void BuildReportUnit(int unitIndex)
    {
        // The first alignment with that reference index is used; when none has it, nothing
        // happens.
        if (Alignments.FirstOrDefault(a => a.ReferenceIndex == unitIndex) is { } unit) OnReportUnitTapped(unit);
    }

    /// <summary>Speaks the word the tapped character belongs to and shows its dictionary entry where the dictionary has one.</summary>
    private void SpeakWordAt(int index)
    {
        // The text is rebuilt from ReadingChars so that its indexes match each ReadingChar.Index.
        var text = string.Concat(ReadingChars.Select(c => c.Text));
        if (index < 0 || index >= text.Length) return;
        string word;
        // A Han character takes the dictionary word around it.
        if (!char.IsSurrogate(text[index]) && Scripts.IsHan(new Rune(text[index])))
        {
            var (start, end) = WordAround(text, index);
            word = text[start..end];
        }
        else
        {
            // Other text extends over neighbouring letters and digits, so tapping "a" in "cat's"
            // gives "cat".
            var (start, end) = (index, index + 1);
            while (start > 0 && ReadingChars[start - 1].IsHighlightable) start--;
            while (end < text.Length && ReadingChars[end].IsHighlightable) end++;
            word = text[start..end];
        }
        // The whole word is looked up first, then the single tapped character; with neither found,
        // no status is shown.
        var entry = _cedict.TryGetGloss(word, out var gloss) ? word
            : _cedict.TryGetGloss(text[index].ToString(), out gloss) ? text[index].ToString() : null;
        if (entry is not null)
            SetStatus(PinyinIndex.FromService(_pinyin).TryGetReading(entry, out var reading) ? $"{entry} ({reading}): {gloss}" : $"{entry}: {gloss}");
        // The word is spoken whether or not a gloss was found.
        _ = _tts.SpeakAsync(word, _resolvedVoiceId, SpeedRate);
    }

    public void CleanupTts()
    {
        // Read-aloud is stopped before the voice watch is detached and the page-leave notice goes
        // out.
        StopReading();
        DetachVoiceWatch();
        NotifyLeavingPage();
    }

    // ----- Read-aloud and meter plumbing --------------------------------

    private void NotifyAudioState()
    {
        OnPropertyChanged(nameof(IsNotRecording));
        OnPropertyChanged(nameof(ShowPauseButton));
        OnPropertyChanged(nameof(ShowResumeButton));
        OnPropertyChanged(nameof(CanPlayPause));
        StartRecordingCommand.NotifyCanExecuteChanged();
    }

    private void UpdatePlayPauseState()
    {
        OnPropertyChanged(nameof(PlayPauseLabel));
        OnPropertyChanged(nameof(SupportsPause));
        // IsReading mirrors whether the speaker is active, which Stop's CanExecute depends on.
        IsReading = _speaker.IsActive;
        StopReadingCommand.NotifyCanExecuteChanged();
    }

    private void NotifyModeFeatures()
    {
        OnPropertyChanged(nameof(CanUseEchoRead));
        OnPropertyChanged(nameof(CanChangeMode));
        NotifyModeBadges();
    }

    private void NotifyModeBadges() => OnPropertyChanged(nameof(Modes));

    private void NotifyUserAudioButtons() => OnPropertyChanged(nameof(CanAnalyzeTones));

    partial void OnModeChanged(ReadingMode value)
    {
        // A mode switch drops any shown result, whole-book report and echo pass, so captures from
        // one mode never mix with another.
        ClearResult();
        HasWholeBookReport = false;
        _echoPass = null;
        EchoReadSummary = null;
        if (value == ReadingMode.WholeBook) StartWholeBookWalk();
        SyncKaraokeToEcho();
    }

    private void UpdateReadingTypeForLiveMode() => OnPropertyChanged(nameof(ShowLiveNoRecordingWarning));

    /// <summary>
    /// Any positive sample counts as hearing sound.
    /// </summary>
    private void OnLiveQualitySample(object? sender, double sample) => Ui(() => IsHearingSound = sample > 0);

    private void OnAdvanceTick(DispatcherQueueTimer sender, object args)
    {
        // Each tick adds 10, so the tenth tick reaches 100, clears the pending advance and turns
        // the page.
        AdvanceProgress += 10;
        if (AdvanceProgress < 100) return;
        ClearPendingAdvance();
        NextPage();
    }

    private void ResetLiveQuality()
    {
        NoSoundDetected = false;
        CaptureLost = false;
        IsHearingSound = false;
        _heardHoldRemaining = 0;
    }

    private void StartHeardSoundPulse(double seconds)
    {
        IsHearingSound = true;
        NoSoundDetected = false;
        // The hold lasts at least 0.3 s, so a 0.1 s request holds for 0.3 s.
        _heardHoldRemaining = Math.Max(seconds, 0.3);
    }

    private async Task RestartAudioCaptureAsync()
    {
        CaptureLost = true;
        _audio.ResetMicrophone();
        // Control goes back to the caller once before the meter is marked as resumed.
        await Task.Yield();
        MarkInputLevelResumed();
    }

    private static class TelemetryHandler
    {
        public static void SetLevelHistory(double[] levels) { }
    }

    /// <summary>
    /// This and MarkListenedHere both record the current page as the point to continue reading
    /// from.
    /// </summary>
    private void SuspendBookReading() => _readingPageIndex = CurrentPageIndex;

    private void ResumeBookReading() => IsReading = true;

    private void MarkListenedHere() => _readingPageIndex = CurrentPageIndex;

    /// <summary>
    /// Echo speech is 10% slower: 1.25 becomes 1.125.
    /// </summary>
    private double SpeechRateFor(ITextToSpeechService tts, bool echo) => SpeedRate * (echo ? 0.9 : 1.0);

    /// <summary>
    /// Book-wide progress: page 2 (zero-based) half spoken out of 5 gives (2 + 0.5) / 5 = 0.5. It
    /// is 0 for an empty book and clamped to 0..1.
    /// </summary>
    private static double OverallSpokenFraction(int pageIndex, double pageFraction, IReadOnlyList<Page> descriptor, int pageCount) =>
        pageCount <= 0 ? 0 : Math.Clamp((pageIndex + pageFraction) / pageCount, 0, 1);

    private static (int Index, double Fraction) BookSeek(double fraction, IReadOnlyList<Page> descriptor, int pageCount)
    {
        // For 5 pages, 0.5 gives position 2.5, which is page 2 at 0.5. A fraction of 1 gives page
        // 4 at 1.0, because the index is capped at the last page. Zero pages give (0, 0).
        var position = Math.Clamp(fraction, 0, 1) * pageCount;
        var index = Math.Min((int)position, Math.Max(pageCount - 1, 0));
        return (index, position - index);
    }

    private static class ListenSequence
    {
        public static IReadOnlyList<Page> Descriptor(IEnumerable<Book> books) => [];
        public static Page? NextPageInDescriptor(Page page, IEnumerable<Book> books) => null;
    }

    private static class ScreenNav
    {
        /// <summary>
        /// The index is clamped, so moving past either end returns the first or last page.
        /// </summary>
        public static Page MovePrev(IList<Page> pages, int index) => pages[Math.Max(index - 1, 0)];
        public static Page MoveNext(IList<Page> pages, int index) => pages[Math.Min(index + 1, pages.Count - 1)];
    }

    private static class TextUnitSegmenter
    {
        /// <summary>
        /// Each letter or digit becomes one unit and everything else is dropped: "Hi, 5!" gives H,
        /// i, 5.
        /// </summary>
        public static IReadOnlyList<string> NormalizeUnits(string? text) =>
            (text ?? "").Where(char.IsLetterOrDigit).Select(c => c.ToString()).ToList();
    }

    private static class ScoreReadingRules
    {
        /// <summary>The span of units the learner got wrong last time: the part Echo plays for them.</summary>
        public static (int Start, int End)? EchoWordReference(IReadOnlyList<string> units, IReadOnlyList<CharAlignment> results)
        {
            // Only aligned reference units that are not a Match count; entries with a negative
            // ReferenceIndex are ignored.
            var wrong = results.Where(r => r.ReferenceIndex >= 0 && r.Kind != AlignmentType.Match).Select(r => r.ReferenceIndex).ToList();
            // The span runs from the first wrong unit to just after the last: wrong units 3 and 5
            // out of 10 give (3, 6). It is null when nothing was wrong.
            return wrong.Count == 0 || units.Count == 0 ? null : (wrong.Min(), Math.Min(wrong.Max() + 1, units.Count));
        }
    }

    private void SetTypeScale(int level)
    {
        // The step is stored before the scale is applied, so TypeScaleLevel and the bounds of
        // CanIncrease and CanDecrease read the new value.
        _appearance.SetSizeStep(level);
        ApplyTypeScale();
        TypeScale = 1 + 0.1 * level;
        OnPropertyChanged(nameof(TypeScaleLevel));
        IncreaseTextSizeCommand.NotifyCanExecuteChanged();
        DecreaseTextSizeCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedReadingLevelChanged(ReadingLevelOption value)
    {
        // Nothing is stored while _suppressLevelWrite is set or when the selection is cleared.
        if (_suppressLevelWrite || value is null) return;
        _appearance.SetLevel(value.Id);
        ApplyTypeScale();
    }

    private void RaiseVoiceUnavailableOffline() => VoiceUnavailableOffline = true;

    private void OnReadAloudSpeedChanged(object? sender, EventArgs e) =>
        Ui(() => SpeedIndex = Math.Clamp(_readAloud.SpeedIndex, 0, SpeedRates.Length - 1));

    private void OnReadAloudEchoChanged(object? sender, EventArgs e) => Ui(() => EchoUnit = EchoSetting.CoerceUnit(_readAloud.EchoUnit));

    /// <summary>The page's Echo picker steers the unit the echo read takes, as the settings do.</summary>
    partial void OnEchoUnitIndexChanged(int value) => EchoUnit = CurrentEchoUnit;

    partial void OnShowPinyinAidChanged(bool value) => RefreshEchoAid();

    partial void OnShowEnglishAidChanged(bool value) => RefreshEchoAid();

    private static class EchoSetting
    {
        public const double GapStep = 0.5;
        /// <summary>
        /// Parsing ignores case; a null or unknown value falls back to Sentence.
        /// </summary>
        public static EchoUnit CoerceUnit(string? unit) => Enum.TryParse<EchoUnit>(unit, true, out var u) ? u : EchoUnit.Sentence;
    }

    private static class EchoUnitDisplay
    {
        public static readonly string[] Labels = ["Sentences", "Phrases"];
    }

    private static class ReadingHighlightModes
    {
        public const string Characters = "Characters";
        public const string Words = "Words";
    }

    private static class KaraokeModes
    {
        public const string CharactersAndWords = "characters+words";
    }

    public sealed partial record ReadingLevelOption
    {
        /// <summary>
        /// This constructor chains to the two-argument one with the label twice, then overrides the
        /// three sizes; the other constructor keeps the defaults of 33, 17 and 17.
        /// </summary>
        public ReadingLevelOption(string label, double chineseSize, double pinyinSize, double englishSize) : this(label, label)
        {
            ChineseSize = chineseSize;
            PinyinSize = pinyinSize;
            EnglishSize = englishSize;
        }

        public double ChineseSize { get; } = 33;
        public double PinyinSize { get; } = 17;
        public double EnglishSize { get; } = 17;
    }

    // ----- IReadAloudTransport ------------------------------------------

    /// <summary>The transport's Follow toggle: the read-aloud highlight follows the voice. On at first.</summary>
    [ObservableProperty] private bool followAlong = true;

    /// <summary>
    /// Lights the character at the spoken share of the page ("Characters + Words": with the rest of its word) and marks
    /// those before it spoken, while Follow is on.
    /// </summary>
    private void FollowVoice(Page page, double fraction)
    {
        // Progress is reported even when Follow is off or a different page is showing.
        PageProgress = fraction;
        ReportProgress(fraction);
        // The run is under way: Pause and Stop apply from its first report.
        if (!IsReading) UpdatePlayPauseState();
        // The highlight moves only while Follow is on and the spoken page is the one shown.
        if (!FollowAlong || !ReferenceEquals(page, CurrentPage)) return;
        var readable = ReadingChars.Where(c => c.IsReadable).ToList();
        // With 40 readable characters, 0.5 lights character 20 and 1.0 is capped at 39. An empty
        // page gives -1, so nothing is marked.
        var at = Math.Min(readable.Count - 1, (int)(fraction * readable.Count));
        // With karaoke mode 1 the whole word around the character is lit; otherwise the range (0,
        // 0) adds nothing.
        var (start, end) = KaraokeModeIndex == 1 && at >= 0 ? WordAround(page.ReferenceText ?? "", readable[at].Index) : (0, 0);
        for (var i = 0; i < readable.Count; i++)
        {
            // At the end (a fraction of 1 or more) every highlight goes off and every character is
            // marked spoken.
            readable[i].IsKaraokeHighlighted = (i == at || readable[i].Index >= start && readable[i].Index < end) && fraction < 1;
            readable[i].IsSpoken = i < at || fraction >= 1;
        }
    }

    /// <summary>
    /// The span of the text's word that holds character <paramref name="at"/>: the letters between spaces, or in a run of
    /// Chinese characters the dictionary word, as the page's pinyin and the result lines split it.
    /// </summary>
    private (int Start, int End) WordAround(string text, int at)
    {
        // A surrogate never counts as Han, matching CharReadings.
        bool Han(int i) => !char.IsSurrogate(text[i]) && Scripts.IsHan(new Rune(text[i]));
        // Around a Han character the span is the Han run; around anything else it is the run of
        // characters that are neither whitespace nor Han.
        bool Same(int i) => Han(at) ? Han(i) : !char.IsWhiteSpace(text[i]) && !Han(i);
        var (start, end) = (at, at + 1);
        while (start > 0 && Same(start - 1)) start--;
        while (end < text.Length && Same(end)) end++;
        // Text that is not Han uses that run as it is.
        if (!Han(at)) return (start, end);
        foreach (var (word, _) in PinyinIndex.FromService(_pinyin).Words(text[start..end]))
            if ((start += word.Length) > at) return (start - word.Length, start);
        // When no word covers the character, it stands alone.
        return (at, at + 1);
    }

    public bool HasBookProgress => ShowBookScrubber;
    public int TtsTotalChars => ReadingChars.Count(c => c.IsHighlightable);
    public int BookSpanChars => Pages.Sum(p => p.ReferenceText?.Length ?? 0);
    public int ConsumedCharsBeforeCursor => Pages.Take(Math.Max(CurrentPageIndex, 0)).Sum(p => p.ReferenceText?.Length ?? 0);
    public string BookRemainingDisplay => BookPositionText ?? "";
    /// <summary>
    /// The progress value is added to the characters on the pages before this one, as a count of
    /// characters. With 300 before, a span of 1000 and progress 50, the seek goes to 0.35. Max(1,
    /// …) keeps a book with no text from dividing by zero.
    /// </summary>
    public void SeekToBookProgress(double progress) => SeekToBookFraction((ConsumedCharsBeforeCursor + progress) / Math.Max(1, BookSpanChars));
}
