using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Teaching;
using AlmeBex.Services;
using AlmeBex.Services.Voice;

namespace AlmeBex.ViewModels;

/// <summary>
/// Backs the read-only "Reading report" screen. Groups one child's
/// reading sessions by book, newest first within each group.
///
/// The intended viewer is the PARENT signed into their own account.
/// Each session's <c>UserId</c> is the child who read it, and the
/// RLS policy (<c>is_own_data(user_id) OR
/// is_parent_of(user_id)</c>) lets the parent fetch those rows.
/// </summary>
public partial class ReadingReportViewModel : ObservableObject
{
    private readonly ISessionRepository _sessions;
    private readonly IAuthService _auth;
    private readonly IAudioService _audio;
    private readonly IBlobStorageService _blobs;
    private readonly IFilePickerService _filePicker;
    private readonly IBookRepository _books;
    private readonly IUserRepository _users;
    private readonly IPageRepository _pages;
    private readonly ISessionReanalysisCoordinator _reanalysis;
    private readonly IShareService _share;
    private readonly AlmeBex.Core.Analytics.UndoneReadings _undoneReadings;
    private readonly IReadingReportSettings _reportSettings;
    private readonly ILogger<ReadingReportViewModel> _logger;
    private readonly AlmeBex.Core.Text.IPinyinService _pinyin;
    /// <summary>
    /// CC-CEDICT, for the tap-a-word in-app lookup. Nullable;
    /// tests can pass null.
    /// </summary>
    private readonly AlmeBex.Core.Text.ICedictService _cedict;
    /// <summary>
    /// Word-list test store. Nullable; tests can pass null.
    /// </summary>
    private readonly IWordListTestRepository? _wordListTests;
    /// <summary>
    /// Grant store — the "Share with a reader" access list. Nullable; tests
    /// can pass null and no-ops silently.
    /// </summary>
    private readonly IReaderAccessGrantRepository? _grants;
    /// <summary>
    /// Reader comments, for the Comments panel + composer.
    /// Nullable; tests can pass null and no-ops silently.
    /// </summary>
    private readonly IReaderCommentRepository? _comments;
    /// <summary>
    /// The caller's account kind, for stamping a saved comment with WHO
    /// wrote it (<c>author_kind</c>). Null until resolved, or when no one
    /// is signed in.
    /// </summary>
    private CommentAuthorKind? _commentAuthorKind;
    /// <summary>The app's PDF printer, which sets the report's lines on A4 pages.</summary>
    private readonly ICompositionSheetPrinter _printer;
    /// <summary>Tap-to-hear word pronunciation.</summary>
    private readonly TapToHearSpeaker _wordSpeaker;

    public ObservableCollection<BookReadingRow> Readings { get; } = new();

    [ObservableProperty]
    private string headerTitle = "";

    [ObservableProperty]
    private string summaryText = "";

    [ObservableProperty]
    private bool isLoading;

    [ObservableProperty]
    private string errorMessage = "";

    [ObservableProperty]
    private bool isEmpty;

    // Transient "Reanalysis queued for N sessions." banner.
    // Empty when no recent reanalyse — the markup binds
    // Visibility to !String.IsNullOrEmpty.
    [ObservableProperty]
    private string reanalyseConfirmation = "";

    // Transient status line set after a successful export or share (e.g. "Saved
    // to Downloads."). Empty when there is nothing to report.
    [ObservableProperty]
    private string statusMessage = "";

    /// <summary>
    /// Scope switch for the "Whole book" view.
    /// </summary>
    [ObservableProperty]
    private bool showWholeBook;

    [ObservableProperty]
    private bool hasTakeOverall;
    /// <summary>
    /// Raises HasTakeOverallScore along with this text, since that property is computed from it and
    /// has no backing field of its own.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTakeOverallScore))]
    private string takeOverallScoreText = "";
    [ObservableProperty]
    private string takeOverallCoverageText = "";

    /// <summary>
    /// True for any non-empty score text. Empty means no overall score to show.
    /// </summary>
    public bool HasTakeOverallScore => !string.IsNullOrEmpty(TakeOverallScoreText);

    /// <summary>
    /// The stored book title/language and which lesson the selection
    /// belongs to, kept so the whole-book header can be rebuilt.
    /// </summary>
    private string _bookTitle = "";
    /// <summary>
    /// Default language until a book's stored language replaces it.
    /// </summary>
    private string _bookLanguage = "zh-CN";
    private string _lessonLabel = "";
    private bool _bookHasMultiplePages;

    /// <summary>
    /// Display labels for the layout options, in tab-bar order. Kept
    /// as a list so the picker's ItemsSource binds once.
    /// </summary>
    public IReadOnlyList<string> LayoutOptions { get; } = new[]
    {
        "Original (Page image + Markings)",
        "Inline (Markings)",
    };
    /// <summary>
    /// Must stay index-aligned with LayoutOptions. The picker's index into those labels is used
    /// here, so a label added there without a matching entry here shows as Original.
    /// </summary>
    private static readonly ReadingReportLayout[] LayoutOrder =
    {
        ReadingReportLayout.Original,
        ReadingReportLayout.Inline,
    };

    /// <summary>
    /// Bound to the layout picker. Resolves to one of
    /// <see cref="ReadingReportLayout"/>'s values; out-of-range
    /// indexes fall back to Original.
    /// </summary>
    [ObservableProperty]
    private int layoutIndex;

    /// <summary>
    /// Any index outside LayoutOrder resolves to Original. For example, -1 (no picker selection) or
    /// 2 (one past the last entry) both give Original.
    /// </summary>
    private ReadingReportLayout Layout =>
        LayoutIndex >= 0 && LayoutIndex < LayoutOrder.Length
            ? LayoutOrder[LayoutIndex]
            : ReadingReportLayout.Original;

    /// <summary>
    /// Only Inline enables the per-section scope toggle.
    /// </summary>
    private bool IsInline => Layout == ReadingReportLayout.Inline;

    // Per-section scope toggle. Enabled for Inline only — that's
    // the layout where IS_UNDONE markers would otherwise carry
    // through into the saved output.
    public bool CanToggleScope => IsInline && Readings.Count > 0;

    private SpellingSessionReportRequest spellingRunRequest = null!;

    public SpellingSessionReportRequest SpellingRunRequest
    {
        get => spellingRunRequest;
        private set => SetProperty(ref spellingRunRequest, value);
    }

    /// <summary>
    /// SpellingRunRequest starts out null despite the null-forgiving initializer, so this is false
    /// until a request is set.
    /// </summary>
    public bool HasSpellingRun => SpellingRunRequest is not null;

    private bool _canReview;

    private readonly DispatcherQueue _ui;

    // Single-recording playback: one recording is open at a time; a running
    // playback is stopped before a new one starts.
    [ObservableProperty]
    private bool isAnyRecordingPlaying;

    private CancellationTokenSource? _wordPlaybackCts;
    private IReportClipTarget? _playingClip;
    /// <summary>
    /// Admits one holder at a time, keeping word-playback start and stop from overlapping.
    /// </summary>
    private readonly SemaphoreSlim _wordPlaybackGate = new(1, 1);
    private int _wordPlaybackSeq;

    [ObservableProperty]
    private bool hasWholeReportActions;

    [ObservableProperty]
    private bool canDownloadWholeRecording;

    [ObservableProperty]
    private bool isDownloadingWholeRecording;

    // True while the whole report is being captured into a PDF export (and
    // saved), so the toolbar actions can disable and show a busy state.
    [ObservableProperty]
    private bool isExportingWholeReport;

    // True while the whole report is being captured into a PDF and handed to
    // the platform share sheet, so the toolbar disables plus shows a busy
    // state. Mirrors IsExportingWholeReport for the share path.
    [ObservableProperty]
    private bool isSharingWholeReport;

    /// <summary>
    /// Null when no merged recording exists. Cleared by DiscardMergedRecording whenever the rows it
    /// was built from change.
    /// </summary>
    private string? _mergedRecordingPath;

    /// <summary>
    /// Admits one holder at a time for work on the merged recording.
    /// </summary>
    private readonly SemaphoreSlim _mergeGate = new(1, 1);

    [ObservableProperty]
    private bool canReanalyseWholeReport;

    // True while the report is being saved + analysed.
    [ObservableProperty]
    private bool isReanalysingWholeReport;

    // Progress text shown while Reanalyse whole report is running — "Saving
    // book 2 of 5: 你好 基础知识" — so the teacher isn't left guessing on a job
    // that runs book after book for several minutes. Empty outside a reanalyse.
    [ObservableProperty]
    private string reanalyseWholeReportProgress = "";
    /// <summary>
    /// Cancelled by CancelReanalyseWholeReport and by every UpdateWholeReportActions call.
    /// </summary>
    private CancellationTokenSource? _reanalyseWholeReportCts;


    public ReadingReportViewModel(
        ISessionRepository sessions,
        IAuthService auth,
        IAudioService audio,
        IBlobStorageService blobs,
        IFilePickerService filePicker,
        IBookRepository books,
        IUserRepository users,
        IPageRepository pages,
        ISessionReanalysisCoordinator reanalysis,
        ILogger<ReadingReportViewModel> logger,
        IShareService? share = null,
        IReadingReportSettings? reportSettings = null,
        AlmeBex.Core.Text.IPinyinService? pinyin = null,
        AlmeBex.Core.Text.ICedictService? cedict = null,
        IWordListTestRepository? wordListTests = null,
        AlmeBex.Services.ITextToSpeechService? tts = null,
        IReadAloudSettings? readAloud = null,
        IReaderAccessGrantRepository? grants = null,
        IReaderCommentRepository? comments = null,
        ICompositionSheetPrinter? printer = null)
    {
        _printer = printer!;
        _wordListTests = wordListTests;
        _grants = grants;
        _comments = comments;
        _sessions = sessions;
        _auth = auth;
        _audio = audio;
        _blobs = blobs;
        _filePicker = filePicker;
        _books = books;
        _users = users;
        _pages = pages;
        _reanalysis = reanalysis;
        // Falls back to a no-op service so CanShare and CanExportFiles can always read _share.
        _share = share ?? new AlmeBex.Services.NoOpShareService();
        _undoneReadings = new AlmeBex.Core.Analytics.UndoneReadings();
        // Same fallback for the report settings, so _reportSettings is never null.
        _reportSettings = reportSettings ?? new AlmeBex.Services.NoOpReadingReportSettings();
        _logger = logger;
        _pinyin = pinyin!;
        _cedict = cedict!;
        _wordSpeaker = new AlmeBex.Services.Voice.TapToHearSpeaker(
            tts ?? new AlmeBex.Services.NoOpTextToSpeechService(),
            readAloud ?? new AlmeBex.Services.NoOpReadAloudSettings(),
            _logger);
        // Captured once here, so the view model must be constructed on the UI thread. On any other
        // thread this returns null.
        _ui = DispatcherQueue.GetForCurrentThread();
        // CanToggleScope and the spelling run both read Readings, so every add, remove or clear
        // re-raises them.
        Readings.CollectionChanged += (_, _) =>
        {
            ToggleScopeCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(CanToggleScope));
            // The spelling test resolves its package off the first
            // row's book / session ids, so any refetch swaps these too.
            OnPropertyChanged(nameof(SpellingRunRequest));
            OnPropertyChanged(nameof(HasSpellingRun));
            OnCommentsChanged();
        };
        // Only rows arriving in NewItems get hooked. A Clear raises Reset with no NewItems, so
        // rows must be added one by one afterwards to be hooked.
        Readings.CollectionChanged += (_, e) =>
        {
            if (e.NewItems is not null)
            {
                // OfType skips any item that isn't a BookReadingRow rather than throwing.
                foreach (var item in e.NewItems.OfType<BookReadingRow>())
                {
                    HookMarkReview(item);
                }
            }
        };
    }

    /// <summary>
    /// Whether this instance exposes the system share sheet, so XAML hides
    /// the Share button where it can't work.
    /// </summary>
    public bool CanShare => _share.IsSupported;

    /// <summary>True on a platform that can hand a file to the photo library /
    /// Files app (the file picker saves anywhere on the desktop).</summary>
    public bool CanExportFiles => true;

    /// <summary>
    /// File-name stem for a whole-report export, built from the rows being
    /// exported and the reading date.
    /// </summary>
    public string WholeReportTitle =>
        ExportFileNaming.ForWholeBook(Readings.ToList(), WholeReportReadAt);

    /// <summary>
    /// Keeps the whole-report-actions area a single decision: those actions act
    /// on the Whole-book rows, so the area shows only while Whole book is on.
    /// </summary>
    private void UpdateWholeReportActions()
    {
        HasWholeReportActions = ShowWholeBook;
        UpdateReanalyseWholeReport();
        // Any running Reanalyse whole report is cancelled whenever the action area is
        // re-evaluated, so it never keeps saving rows the screen no longer shows.
        _reanalyseWholeReportCts?.Cancel();
        // A merged recording can't outlive the rows it was built from, so drop
        // it whenever the action area goes away or its rows change.
        DiscardMergedRecording();

        // With Whole book off there is nothing to merge, so the download stays disabled and no
        // merge is started.
        if (!ShowWholeBook)
        {
            CanDownloadWholeRecording = false;
            return;
        }

        // Only rows Reanalyse whole report would re-save count toward the merged recording. If
        // there are none, no merge starts.
        CanDownloadWholeRecording = ReanalysableRows().Any();
        if (!CanDownloadWholeRecording)
        {
            return;
        }

        // Not awaited, so toggling scope returns at once. The stale path was already discarded
        // above, so this merge starts from nothing.
        _ = PrepareMergedRecordingAsync();
    }

    /// <summary>
    /// Drops the previously merged recording.
    /// </summary>
    private void DiscardMergedRecording()
    {
        // The null check lets this run repeatedly: CleanUpMerged runs only when a merge exists,
        // and the path is cleared after it.
        if (_mergedRecordingPath is not null)
        {
            CleanUpMerged();
            _mergedRecordingPath = null;
        }
    }

    /// <summary>
    /// The reading date, latest session across the reanalysable rows.
    /// </summary>
    private DateTimeOffset WholeReportReadAt =>
        ReanalysableRows()
            .Select(row => row.Session.StartedAt)
            .DefaultIfEmpty(DateTimeOffset.Now)
            .Max();

    /// <summary>
    /// How many rows Reanalyse whole report would actually re-save.
    /// </summary>
    public int ReanalysableCount => ReanalysableRows().Count();

    /// <summary>
    /// True for a row Reanalyse whole report will actually re-save: a
    /// reading-test row (excluding an audio-only row and a spelling /
    /// dictation take) whose cached preview still has its page images.
    /// </summary>
    private static bool IsReanalysableRow(BookReadingRow row) =>
        row.Session.Status == SessionStatus.Completed
        && row.HasRecording
        && !ReportUploadSelector.IsAudioOnlySession(row.Session)
        && !ReportUploadSelector.IsSpellingTestSession(row.Session)
        && row.PageImages.Count > 0;

    public void CancelReanalyseWholeReport()
    {
        _reanalyseWholeReportCts?.Cancel();
    }

    /// <summary>
    /// CanToggleScope depends on the layout through IsInline, so a layout change must re-raise it
    /// and refresh the command.
    /// </summary>
    partial void OnLayoutIndexChanged(int value)
    {
        OnPropertyChanged(nameof(SelectedLayout));
        OnPropertyChanged(nameof(CanToggleScope));
        ToggleScopeCommand.NotifyCanExecuteChanged();
    }
}
