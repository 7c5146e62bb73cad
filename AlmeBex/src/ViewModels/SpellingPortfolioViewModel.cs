using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Velbelor.Charting;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.CloudBackend.Spelling;
using AlmeBex.Core.Spelling;
using AlmeBex.Core.Sharing;
using AlmeBex.Core.Teaching;
using AlmeBex.Core.Text;

namespace AlmeBex.ViewModels;

public sealed partial class SpellingPortfolioViewModel : ObservableObject, Services.IReleasablePreviewHost
{
    private const double ChartHeight = 160;

    private readonly IBookRepository _books;
    private readonly IPageRepository _pages;
    private readonly ISpellingSessionRepository _sessions;
    private readonly IUserRepository _users;
    /// <summary>
    /// This may be null, as may the other optional repositories and services declared with a
    /// question mark, so every use has to allow for that.
    /// </summary>
    private readonly IReaderAccessGrantRepository? _grants;
    private readonly IAuthService _auth;
    private readonly ISessionRepository? _readingSessions;
    private readonly ILogger<SpellingPortfolioViewModel> _logger;
    private readonly Core.Navigation.IViewSelectionMemory _selectionMemory;
    private bool _suppressReload;

    private SpellingReportRequest? _pendingRequest;

    private readonly List<ListSection> _sections = [];
    /// <summary>
    /// This is null when no selection was remembered.
    /// </summary>
    private Core.Navigation.SpellingPortfolioSelection? _restore;
    private bool _restoreRecalled;
    private readonly SpellingListTitles _listTitles;
    private readonly IReaderCommentRepository? _comments;
    [ObservableProperty]
    private ReaderCommentsSession? comments;
    private readonly Services.PageReportShare _share;
    [ObservableProperty]
    private bool _isSharing;

    // ---- Selectors -------------------------------------------------------
    private readonly bool _isReviewer;

    [ObservableProperty]
    private bool canPickReader;
    /// <summary>
    /// The list always starts with the All readers entry, whose id is Guid.Empty.
    /// </summary>
    private readonly ObservableCollection<ReaderOption> _readers =
    [
        AllReaders,
    ];
    /// <summary>
    /// The list starts with every pickable language, and RebuildLanguageChoices appends other codes
    /// after them.
    /// </summary>
    private readonly ObservableCollection<LanguagePickOption> _languageChoices = new(LanguagePicker.Options(PickableLanguages, DefaultLanguage));
    [ObservableProperty]
    private LanguagePickOption? _selectedLanguage;

    [ObservableProperty]
    private bool _showLanguagePicker;
    private readonly ObservableCollection<ListOption> _sets = [];
    private readonly ObservableCollection<SectionOption> _sectionOptions = [];
    // ---- Cadence ---------------------------------------------------------
    private readonly ObservableCollection<SpellingCadenceChip> _cadenceChips = [];
    // ---- List trajectory -------------------------------------------------
    private readonly ObservableCollection<SpellingReportWordRow> _listWordRows = [];
    private readonly ObservableCollection<TrendBar> _setBars = [];

    // ---- Set & mastery ---------------------------------------------------
    private readonly ObservableCollection<SpellingReportWordRow> _masteryRows = [];

    // ---- Sessions --------------------------------------------------------
    private readonly ObservableCollection<SpellingSessionRow> _sessionRows = [];
    [ObservableProperty]
    private bool _hasSessionRows;
    [ObservableProperty]
    private bool _isLoading;
    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>
    /// HasReader only checks for null, so it is also true for the All readers entry.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasReader))]
    private ReaderOption? _selectedReader;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasList))]
    private ListOption? _selectedSet;

    [ObservableProperty]
    private SectionOption? _selectedSection;
    [ObservableProperty]
    private bool _showSectionPicker;

    [ObservableProperty]
    private bool _showNoLists;

    [ObservableProperty]
    private string _listLabel = "";

    [ObservableProperty]
    private string _listAvgText = "";
    [ObservableProperty]
    private string _listBestText = "";
    [ObservableProperty]
    private string _listSessionsText = "";
    [ObservableProperty]
    private bool _hasListWords;

    [ObservableProperty]
    private string _setAvgText = "";
    [ObservableProperty]
    private string _trendGlyph = "";
    [ObservableProperty]
    private string _trendText = "";
    [ObservableProperty]
    private string _adherenceText = "";
    [ObservableProperty]
    private bool _hasSetData;
    [ObservableProperty]
    private bool _hasMasteryRows;

    [ObservableProperty]
    private string _allTimeSessionsText = "";
    [ObservableProperty]
    private string _allTimeAvgText = "";
    [ObservableProperty]
    private string _practiceDaysText = "";
    [ObservableProperty]
    private string _longestStreakText = "";
    private readonly ObservableCollection<ActivityTypeTotalRow> _modeTotals = [];
    /// <summary>
    /// The scope flags are computed rather than stored, so the page only hears of a change through
    /// this. It has to run whenever the set, the section or the list of sets changes, since
    /// IsAllTimeScope also depends on Sets.Count.
    /// </summary>
    private void NotifyScopeChanged()
    {
        OnPropertyChanged(nameof(IsSetScope));
        OnPropertyChanged(nameof(IsListScope));
        OnPropertyChanged(nameof(IsAllTimeScope));
    }

    [ObservableProperty]
    private string reportProvenanceText = "";
    private readonly ObservableCollection<AwaitingPhotoItem> _awaitingPhotos = [];
    [ObservableProperty]
    private bool _hasAwaitingPhotos;

    /// <summary>
    /// Raised when the user picks a session to attach a photo of; the page navigates
    /// to that session's submission review, the one editor that can attach a photo.
    /// </summary>
    public event EventHandler<SpellingPlayRequest>? AttachPhotoRequested;

    [RelayCommand]
    private void AttachPhoto(AwaitingPhotoItem item) => AttachPhotoRequested?.Invoke(this,
        new SpellingPlayRequest(item.Mode, item.BookId, item.SectionIndex, item.Language, item.Display, item.SessionId,
            item.ReaderAuthUserId) { OpenPhotoPicker = true });

    private void RecallSelection()
    {
        _restore = _auth.CurrentUserId is { } userId
            ? _selectionMemory.Recall<Core.Navigation.SpellingPortfolioSelection>(userId)
            : null;
    }

    private void RememberSelection()
    {
        // While the recalled selection is being applied, nothing is written, so stepping through
        // the restore does not overwrite the stored selection.
        if (_restoreRecalled)
        {
            return;
        }

        // Each part is stored as null when nothing is picked at that level.
        if (_auth.CurrentUserId is not { } userId) return;
        _selectionMemory.Remember(userId, new Core.Navigation.SpellingPortfolioSelection(
            SelectedReader?.Id,
            SelectedSet?.BookId,
            SelectedSection?.SectionIndex,
            SelectedLanguage?.Code));
    }

    private void RebuildLanguageChoices(IEnumerable<string> setLanguages)
    {
        // This is a growth check only. Once the list already holds more than eight entries beyond
        // the pickable languages, nothing more is added. A single call can still add more than
        // eight, because the check runs before the loop.
        if (LanguageChoices.Count > PickableLanguages.Length + 8)
        {
            return;
        }

        HashSet<string> pickable = [.. PickableLanguages];
        // Extras come from the sets' languages. Codes already offered are skipped, so calling this
        // again never adds a code twice.
        IEnumerable<string> extras = setLanguages
            .Where(code => !string.IsNullOrWhiteSpace(code) && !pickable.Contains(code) && LanguageChoices.All(option => option.Code != code))
            .Distinct()
            .Order();
        foreach (string extra in extras)
        {
            LanguageChoices.Add(LanguagePicker.Options([extra], extra)[0]);
        }
    }

    private void FillModeTotals(IReadOnlyList<SpellingSessionFact> facts)
    {
        // This appends without clearing. ModeTotals must be emptied first, as ClearScope does, or
        // rows repeat.
        foreach (ActivityTypeTotalRow? row in Core.Spelling.SpellingDrillAdoption.TotalsByKind(
                     facts,
                     k => k == SpellingSessionKind.Spelling,
                     ActivityTypeLabels.Label))
        {
            ModeTotals.Add(row);
        }
    }

    private void ClearScope()
    {
        // Every scoped output is emptied so that a new scope never shows figures left over from
        // the last one.
        ListWordRows.Clear();
        SetBars.Clear();
        MasteryRows.Clear();
        SessionRows.Clear();
        HasListWords = false;
        ListLabel = "";
        ListAvgText = "";
        ListBestText = "";
        ListSessionsText = "";
        HasSessionRows = false;
        SetAvgText = "";
        TrendGlyph = "";
        TrendText = "";
        AdherenceText = "";
        HasSetData = false;
        HasMasteryRows = false;
        AllTimeSessionsText = "";
        AllTimeAvgText = "";
        PracticeDaysText = "";
        LongestStreakText = "";
        ModeTotals.Clear();
        ReportProvenanceText = "";
        AwaitingPhotos.Clear();
        HasAwaitingPhotos = false;
        ClearReversals();
        ClearResultsPlot();
        CadenceChips.Clear();
        ClearSchoolTest();
    }
    public ObservableCollection<ReaderOption> Readers => _readers;

    public ObservableCollection<LanguagePickOption> LanguageChoices => _languageChoices;
    /// <summary>
    /// With no language picked, the report uses the default pickable language.
    /// </summary>
    private string SelectedLanguageCode => SelectedLanguage?.Code ?? DefaultLanguage;
    private static ReaderOption AllReaders { get; } = new(Guid.Empty, "All readers", "");
    /// <summary>
    /// Guid.Empty marks the All readers entry, and having no pick at all is treated the same way.
    /// </summary>
    private bool IsAllReaders => SelectedReader == null || SelectedReader.Id == Guid.Empty;

    /// <summary>The spelling lists: spelling authored in the book (a Spelling-tagged chapter).</summary>
    public ObservableCollection<ListOption> Sets => _sets;
    public ObservableCollection<SectionOption> Sections => _sectionOptions;
    public ObservableCollection<SpellingCadenceChip> CadenceChips => _cadenceChips;
    public ObservableCollection<SpellingReportWordRow> ListWordRows => _listWordRows;
    public ObservableCollection<TrendBar> SetBars => _setBars;
    public ObservableCollection<SpellingReportWordRow> MasteryRows => _masteryRows;
    public ObservableCollection<SpellingSessionRow> SessionRows => _sessionRows;
    private Book? SelectedBook => SelectedSet is { } set ? _booksById.GetValueOrDefault(set.BookId) : null;
    public ObservableCollection<ActivityTypeTotalRow> ModeTotals => _modeTotals;

    /// <summary>A reader is picked.</summary>
    public bool HasReader => SelectedReader is not null;
    public bool HasList => SelectedSet is not null;

    /// <summary>The report has nothing in scope: only all-time practice to show.</summary>
    public bool IsAllTimeScope => !IsSetScope && !IsListScope && Sets.Count > 0;

    /// <summary>The scope is a spelling list (after the set).</summary>
    public bool IsListScope => SelectedSection is not null;


    /// <summary>The scope is the whole set.</summary>
    public bool IsSetScope => SelectedSet is not null && SelectedSection is null;

    /// <summary>Your own completed activities awaiting a photo, to attach to the report.</summary>
    public ObservableCollection<AwaitingPhotoItem> AwaitingPhotos => _awaitingPhotos;

    // ---- Results chart ----------------------------------------------------
    /// <summary>
    /// The chart is laid out for this width; a fixed one-layout-pass lag behind the
    /// pane, stressless at any size. The single 720 cap is therefore layout-stable
    /// (the HistoryView pattern) and bounds peak memory on phones and super-wide
    /// monitors alike: the rendered height depends on the series, so it rides its
    /// natural aspect and width alone governs memory.
    /// </summary>
    private const int MaxPlotWidth = 720;
    private const int MinPlotWidth = 320;
    /// <summary>
    /// The width starts at the cap.
    /// </summary>
    private int _plotWidth = MaxPlotWidth;
    private PlotSpec? _lastPlotSpec;

    /// <summary>The rendered results chart, transient while the report stays open.</summary>
    [ObservableProperty]
    private Microsoft.UI.Xaml.Media.Imaging.BitmapImage? _resultsPlotImage;

    /// <summary>True while the in-app chart should be shown.</summary>
    [ObservableProperty]
    private bool _hasResultsPlot;

    /// <summary>Heading noting source-scoped series left out by the lens.</summary>
    [ObservableProperty]
    private string _resultsPlotOmittedText = "";

    /// <summary>Screen-reader label for the results chart image.</summary>
    [ObservableProperty]
    private string _resultsPlotSummary = "";

    /// <summary>True when the lens hides source-scoped series.</summary>
    [ObservableProperty]
    private bool _hasResultsPlotOmitted;

    /// <summary>
    /// Per-source keys for the results chart key, so a pill reads "✕ Score" with the mark being the toggle.
    /// </summary>
    private readonly ObservableCollection<SpellingPlotSourceKey> _plotSourceKeys = [];

    /// <summary>Per-list keys for the lists plot, each list's toggle beside the title pill above its own plot.</summary>
    private readonly ObservableCollection<SpellingPlotListKey> _plotListKeys = [];

    /// <summary>
    /// True when the scope has enough repeated misses to show the self-correction model. Bound by the
    /// header so the whole thing collapses rather than reading blank when there is nothing yet.
    /// </summary>
    [ObservableProperty]
    private bool hasReversalData;

    /// <summary>
    /// The headline a learner (or their grown-up) reads first, e.g. "You catch most slips before you save."
    /// </summary>
    [ObservableProperty]
    private string reversalHeadline = "";

    /// <summary>The trend line, e.g. "You corrected 5 of 8 that earlier attempts had marked wrong."</summary>
    [ObservableProperty]
    private string reversalTrendText = "";

    /// <summary>A direction glyph for the trend line: an up-arrow for a steadier run of used corrections, a down-arrow otherwise.</summary>
    [ObservableProperty]
    private string reversalTrendGlyph = "";

    /// <summary>True when misses have been logged, so the trend line has something to say.</summary>
    [ObservableProperty]
    private bool hasReversalTrend;

    /// <summary>
    /// The sound the learner most often slips on, e.g. "Where you're getting caught: vowel sounds".
    /// </summary>
    [ObservableProperty]
    private string reversalFocusText = "";
    [ObservableProperty]
    private bool hasReversalFocus;

    /// <summary>
    /// How much history the numbers reflect, so it is clear when some sessions were not correctly
    /// captured and no model was available, e.g. "Based on 12 completed weeks".
    /// </summary>
    [ObservableProperty]
    private string reversalCoverageNote = "";
    [ObservableProperty]
    private bool hasReversalCoverageNote;

    private readonly ObservableCollection<ReversalPairRow> _reversalPairs = [];
    private readonly ObservableCollection<ReversalWordRow> _reversalWords = [];

    /// <summary>The commonest first misses, the ones the learner most often needed a second pass to get right.</summary>
    public ObservableCollection<ReversalPairRow> ReversalPairs => _reversalPairs;

    /// <summary>The words behind the reversals.</summary>
    public ObservableCollection<ReversalWordRow> ReversalWords => _reversalWords;

    /// <summary>
    /// Rows shown in the most-used words list. The tally itself is kept in full; this only bounds what the page draws.
    /// </summary>
    private const int MaxReversalWordRows = 8;
    private readonly ISchoolSpellingResultRepository? _schoolResults;
    private readonly ISpellingBookRepository? _spellingBooks;
    private IReadOnlyDictionary<int, DateOnly>? _sectionTestDates;

    // ---- School test reading ---------------------------------------------
    private readonly ISchoolTestReader? _schoolTestReader;
    private readonly Services.IImageCaptureService? _schoolImageCapture;
    private readonly Services.IWebcamCaptureService? _schoolWebcam;
    private readonly Services.IFilePickerService? _schoolFilePicker;
    private readonly Services.IPdfImportService? _schoolPdfImport;

    private SchoolSpellingResult? _schoolResult;
    /// <summary>
    /// These are words built for the open test that are not yet saved.
    /// </summary>
    private readonly List<SchoolSpellingResultWord> _pendingSchoolWords = [];
    /// <summary>
    /// These are storage paths of saved photos removed in the editor. Photos still pending upload
    /// are never queued here.
    /// </summary>
    private readonly List<string> _schoolPhotosToDelete = [];
    private bool _schoolDirty;
    private bool _suppressSchoolDirty;
    private CancellationTokenSource? _schoolAutoSaveCts;
    [ObservableProperty]
    private bool _showSchoolTest;
    [ObservableProperty]
    private bool _canEditSchoolTest;
    [ObservableProperty]
    private bool _hasSchoolResult;
    [ObservableProperty]
    private string _schoolMarkAwardedText = "";
    [ObservableProperty]
    private string _schoolMarkTotalText = "";
    [ObservableProperty]
    private DateTimeOffset _schoolTestDate;
    private SectionTestDateValue _schoolDateValue = new(null);
    [ObservableProperty]
    private string _schoolTestNotes = "";
    [ObservableProperty]
    private string _schoolScorePctText = "";
    [ObservableProperty]
    private string? _schoolMarkError;
    [ObservableProperty]
    private bool _isSavingSchoolResult;
    [ObservableProperty]
    private bool _isReadingSchoolPhoto;
    [ObservableProperty]
    private string? _schoolPhotoNotice;
    [ObservableProperty]
    private string? _schoolAutoSaveText;
    private readonly ObservableCollection<SchoolTestPhotoVm> _schoolPhotos = [];
    [ObservableProperty]
    private bool _hasSchoolPhotos;
    [ObservableProperty]
    private bool _hasPendingSchoolPhotos;
    private readonly ObservableCollection<SchoolTestWordRow> _schoolWordRows = [];
    [ObservableProperty]
    private bool _hasSchoolWordRows;
    /// <summary>
    /// This is true only when a capture service exists and reports support. A missing service reads
    /// as unsupported.
    /// </summary>
    public bool SchoolCameraSupported => _schoolImageCapture?.IsSupported == true;
    public bool SchoolWebcamSupported => _schoolWebcam?.IsSupported == true;
    public bool SchoolImportSupported => _schoolPdfImport?.IsSupported == true;
    public bool SchoolCanReadPhoto => false;

    /// <summary>
    /// The capture type to declare for a chosen photo: back camera and desktop picks are
    /// originals; the on-screen webcam is a photo of the screen.
    /// </summary>
    public Services.PhotoOrigin SchoolPhotoOrigin =>
        ReferenceEquals(_schoolImageCapture?.SelectionSource, _schoolWebcam)
            ? Services.PhotoOrigin.ReproductionSuspected
            : Services.PhotoOrigin.Original;
    private void ClearSchoolTest()
    {
        ShowSchoolTest = false;
        SchoolMarkAwardedText = "";
        SchoolMarkTotalText = "";

        // A cleared test shows the current UTC time rather than the default DateTimeOffset, so the
        // date field starts at today.
        SchoolTestDate = DateTimeOffset.UtcNow;
        SchoolTestNotes = "";
        SchoolScorePctText = "";
        SchoolMarkError = null;
        SchoolPhotoNotice = null;
        HasSchoolResult = false;
        SchoolPhotos.Clear();
        // This runs after the Clear, so both photo flags drop to false.
        RefreshSchoolPhotoFlags();
        SchoolWordRows.Clear();
        HasSchoolWordRows = false;
        _pendingSchoolWords.Clear();
        _schoolResult = null;
    }

    private void RefreshSchoolPhotoFlags()
    {
        // Each photo counts toward exactly one flag: saved photos toward the first, uploads still
        // pending toward the second.
        HasSchoolPhotos = SchoolPhotos.Any(photo => !photo.IsPending);
        HasPendingSchoolPhotos = SchoolPhotos.Any(photo => photo.IsPending);
    }

    /// <summary>Recomputes the score from the marks the grown-up has entered.</summary>
    private void RecomputeSchoolScore() =>
        (SchoolScorePctText, SchoolMarkError) = ComputeSchoolScore(SchoolMarkAwardedText, SchoolMarkTotalText);

    /// <summary>
    /// Flags the open test as edited and schedules an auto-save. A no-op while the editor is
    /// being populated (the suppress flag), so opening a saved result does not write it back.
    /// </summary>
    private void MarkSchoolDirty()
    {
        // This is true while the editor is being filled from a saved result. The dirty flag stays
        // as it was and no save is scheduled.
        if (_suppressSchoolDirty)
        {
            return;
        }

        _schoolDirty = true;
        ScheduleSchoolAutoSave();
    }

    /// <summary>
    /// Starts — or for a fresh keystroke, restarts — the auto-save. Each edit cancels the timer
    /// still counting down and starts a new one, so the write happens once the grown-up pauses —
    /// not on every character.
    /// </summary>
    private void ScheduleSchoolAutoSave()
    {
        // This cancels the countdown still pending from the previous edit, so only the newest
        // timer can reach its save.
        _schoolAutoSaveCts?.Cancel();
        // The token comes from this local source. A later edit that replaces the field therefore
        // cannot change which token this run watches.
        CancellationTokenSource cts = _schoolAutoSaveCts = new CancellationTokenSource();
        // This is not awaited: the edit handler returns at once and the save runs on its own.
        _ = SchoolAutoSaveAsync(cts.Token);
    }
    public void ReleasePreviews()
    {
        // Only the images are freed here; the photo rows and word rows stay in their lists.
        foreach (SchoolTestPhotoVm photo in SchoolPhotos)
        {
            photo.Thumbnail = null;
        }
    }
    public void RemoveSchoolPhoto(SchoolTestPhotoVm photo)
    {
        if (!photo.IsPending)
        {
            _schoolPhotosToDelete.Add(photo.BlobPath!);
        }

        SchoolPhotos.Remove(photo);
        RefreshSchoolPhotoFlags();
        // The test is marked dirty after the removal and the queued delete, so the auto-save it
        // schedules sees both.
        MarkSchoolDirty();
    }

    /// <summary>Fills the editable rows with the built words — pending or saved.</summary>
    private void FillSchoolWordRows(IReadOnlyList<SchoolSpellingResultWord> words)
    {
        _schoolWordRows.Clear();
        foreach (var w in words.OrderBy(w => w.Ordinal))
            _schoolWordRows.Add(new SchoolTestWordRow(w.WordText,
                w.IsCorrect switch { true => "✅", false => "❌", null => "❔" }, w.Transcription ?? "", w.NeedsParentReview));
        HasSchoolWordRows = _schoolWordRows.Count > 0;
    }
}
