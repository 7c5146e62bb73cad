/*
 * Holds the state of a word-list portfolio screen: pickers for reader, list, section and language,
 * plus observable row collections, visibility flags and summary texts for practice, games, recall,
 * tests, writing, spelling review and photos awaiting attachment. The constructor stores the
 * required repositories and auth service, and for each optional repository falls back to the
 * static Instance of the matching Null repository type, so later code never needs to check them
 * for null. Sharing goes through a PageReportShare built with the teacher role and a callback that
 * reads the current selection. Paired Clear helpers empty related collections and reset their
 * flags together.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Games;
using AlmeBex.Core.Navigation;
using AlmeBex.Core.Sharing;
using AlmeBex.Core.Spelling;
using AlmeBex.Core.Teaching;
using AlmeBex.Core.Text;
using AlmeBex.Services;
using PhotoOrigin = AlmeBex.Services.PhotoOrigin;

namespace AlmeBex.ViewModels;

public sealed partial class WordListPortfolioViewModel : ObservableObject
{
    private readonly IBookRepository _books;
    private readonly IPageRepository _pages;
    private readonly IUserRepository _users;
    private readonly IReaderAccessGrantRepository _grants;
    private readonly IAuthService _auth;
    private readonly IFlashcardSessionRepository _flashcards;
    private readonly IGameResultRepository _games;
    private readonly IWordListTestRepository _tests;
    private readonly IRecallCheckRepository _recallChecks;
    private readonly ISpellingSessionRepository _spelling;
    private readonly ILogger<WordListPortfolioViewModel> _logger;
    private readonly IViewSelectionMemory _selectionMemory;
    private bool _suppressReload;
    private WordListPortfolioSelection? _restore;
    private bool _restoreRecalled;
    private WordListReportRequest? _pendingRequest;
    private readonly IReaderCommentRepository _comments;

    /// <summary>
    /// The lowercase field name makes the generated property Comments, holding the reader comment
    /// session for the current view.
    /// </summary>
    [ObservableProperty] private ReaderCommentsSession? comments;

    private readonly PageReportShare _share;

    [ObservableProperty] private bool _isSharing;

    public WordListPortfolioViewModel(
        IBookRepository books,
        IPageRepository pages,
        IUserRepository users,
        IAuthService auth,
        ILogger<WordListPortfolioViewModel> logger,
        IViewSelectionMemory selectionMemory,
        IFlashcardSessionRepository? flashcards = null,
        IGameResultRepository? games = null,
        IWordListTestRepository? tests = null,
        ISpellingSessionRepository? spelling = null,
        IShareService? share = null,
        IReaderAccessGrantRepository? grants = null,
        IReaderCommentRepository? comments = null,
        IRecallCheckRepository? recallChecks = null)
    {
        _books = books;
        _pages = pages;
        _users = users;
        // The same fallback pattern is used for every optional repository below, so none of these
        // fields is null after construction.
        _grants = grants ?? NullReaderAccessGrantRepository.Instance;
        _auth = auth;
        _flashcards = flashcards ?? NullFlashcardSessionRepository.Instance;
        _games = games ?? NullGameResultRepository.Instance;
        _tests = tests ?? NullWordListTestRepository.Instance;
        _recallChecks = recallChecks ?? NullRecallCheckRepository.Instance;
        _spelling = spelling ?? NullSpellingSessionRepository.Instance;
        _logger = logger;
        _selectionMemory = selectionMemory;
        _comments = comments ?? NullReaderCommentRepository.Instance;

        // The lambda is stored rather than called, so each share builds its request from the
        // reader, list and section selected at share time, not at construction.
        _share = new PageReportShare(role: "teacher", share, () => CurrentWordListReportRequest());
        // False when no share service is injected or it reports no support. The property has only
        // a getter, so this value is fixed for the life of the view model.
        CanShare = share?.IsSupported ?? false;
    }

    public bool CanShare { get; }

    [ObservableProperty] private bool canPickReader;

    /// <summary>
    /// A fixed English title, unlike ShareSummary, which goes through the localisation helper.
    /// </summary>
    public string ShareTitle => "Student's Portfolio";
    private string ShareSummary => L("db.wordlist.shareSummaryNoFile");

    /// <summary>The reader's saved photo-origin preference, for the share confirm sheet.</summary>
    public PhotoOrigin PhotoOrigin => _share.PhotoOrigin;

    /// <summary>
    /// Reports a failed portfolio capture. <paramref name="ex"/> null = a plain cancel.
    /// </summary>
    public void ReportShareCaptureFailed(Exception? ex, bool tooLarge) => _share.ReportCaptureFailure(ex, tooLarge);
    /// <summary>
    /// Only this class can set it.
    /// </summary>
    public bool IsReviewer { get; private set; }

    public ObservableCollection<ReaderOption> Readers { get; } = [];
    public ObservableCollection<ListOption> Lists { get; } = [];
    public ObservableCollection<SectionOption> Sections { get; } = [];
    // Visible only when the picked book covers more than one language.
    public ObservableCollection<LanguagePickOption> LanguageChoices { get; } = [];
    /// <summary>
    /// Falls back to "en" when no language is selected, for example when the choices list is empty.
    /// </summary>
    private string SelectedLanguageCode => SelectedLanguage?.Code ?? "en";

    [ObservableProperty] private LanguagePickOption? _selectedLanguage;

    [ObservableProperty] private bool _showLanguagePicker;

    /// <summary>
    /// Rebuilds the language options from the languages of the picked lists. It tries to keep the
    /// current language selected and shows the picker only when there is a real choice.
    /// </summary>
    private void RebuildLanguageChoices(IEnumerable<string?> listLanguages)
    {
        // The current code is captured before the collection is cleared and SelectedLanguage is
        // reassigned, so it can be matched against the new options.
        var previous = SelectedLanguageCode;
        LanguageChoices.Clear();
        // A null language counts as "en" before Distinct runs, so null and "en" merge into one
        // choice. For example, ["fr", null, "fr", "en"] gives ["fr", "en"].
        var codes = listLanguages.Select(c => c ?? "en").Distinct().ToList();
        foreach (var code in codes)
            LanguageChoices.Add(new LanguagePickOption(code, L("db.wordlist.languageLabel", code)));
        // Keep the previous pick if this list still covers that language.
        SelectedLanguage = LanguageChoices.FirstOrDefault(c => c.Code == previous) ?? LanguageChoices.FirstOrDefault();
        // With a single option or none, the picker stays hidden and the only language, if any, is
        // still selected.
        ShowLanguagePicker = codes.Count > 1;
    }

    public ObservableCollection<WordListPracticeRow> PracticeRows { get; } = [];
    public ObservableCollection<WordListSessionRow> GameRows { get; } = [];
    public ObservableCollection<WordListSessionRow> RecallPlayRows { get; } = [];
    public ObservableCollection<WordListSessionRow> TestRows { get; } = [];

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;

    [ObservableProperty] private bool _showNoLists;
    [ObservableProperty] private bool _showSectionPicker;
    [ObservableProperty] private bool _showNoActivity;

    [ObservableProperty] private ReaderOption? _selectedReader;
    [ObservableProperty] private ListOption? _selectedList;
    [ObservableProperty] private SectionOption? _selectedSection;

    [ObservableProperty] private bool _hasPracticeRows;
    [ObservableProperty] private bool _hasGameRows;
    [ObservableProperty] private bool _hasRecallPlayRows;
    [ObservableProperty] private bool _hasTestRows;

    [ObservableProperty] private string reportProvenanceText = "";

    [ObservableProperty] private string _practiceTimeText = "";
    [ObservableProperty] private bool _hasPracticeTime;

    private readonly List<WordListRecallRow> _recallRows = [];
    /// <summary>
    /// Exposes the internal list as read-only so callers cannot add or remove recall rows.
    /// </summary>
    internal IReadOnlyList<WordListRecallRow> RecallRows => _recallRows;
    private const double ChartHeight = 160.0;

    [ObservableProperty] private string _lessonScopeLabel = "";
    [ObservableProperty] private string _lessonAvgText = "";
    [ObservableProperty] private string _lessonBestText = "";
    [ObservableProperty] private string _lessonActivitiesText = "";
    [ObservableProperty] private string _lessonItemsText = "";
    [ObservableProperty] private bool _hasLessonItems;
    [ObservableProperty] private string _listAvgText = "";
    [ObservableProperty] private string _trendGlyph = "";
    [ObservableProperty] private string _trendText = "";
    [ObservableProperty] private bool _hasListBars;
    [ObservableProperty] private bool _hasMasteryRows;

    /// <summary>
    /// This and the two scope flags below are plain properties with no change notification, so a
    /// bound view sees a new value only when it reads them again.
    /// </summary>
    public bool IsAllTimeScope { get; private set; }

    public bool IsLessonScope { get; private set; }

    public bool IsWholeListScope { get; private set; }

    public ObservableCollection<WordListTrendBar> ListBars { get; } = [];
    public ObservableCollection<WordListMasteryRow> MasteryRows { get; } = [];

    [ObservableProperty] private string _allTimeActivitiesText = string.Empty;
    [ObservableProperty] private string _allTimeAvgText = string.Empty;
    [ObservableProperty] private string _practiceDaysText = string.Empty;
    [ObservableProperty] private string _longestStreakText = string.Empty;
    public ObservableCollection<ActivityTypeTotalRow> KindTotals { get; } = [];
    public ObservableCollection<WordListActivityRow> ActivityRows { get; } = [];
    [ObservableProperty] private bool _hasActivityRows;

    /// <summary>
    /// Empties the roll-up collections and lowers their visibility flags in the same step, so the
    /// view never shows a section with stale rows.
    /// </summary>
    private void ClearRollups()
    {
        KindTotals.Clear();
        ActivityRows.Clear();
        MasteryRows.Clear();
        HasMasteryRows = false;
        HasActivityRows = false;
    }

    public ObservableCollection<WordListWriteRow> WriteRows { get; } = [];
    private bool _hasWriteRows;
    /// <summary>
    /// Written by hand rather than generated. SetProperty raises the change notification only when
    /// the value actually changes, and the private setter keeps updates inside this class.
    /// </summary>
    public bool HasWriteRows
    {
        get => _hasWriteRows;
        private set => SetProperty(ref _hasWriteRows, value);
    }

    public ObservableCollection<SpellingReviewRow> ReviewRows { get; } = [];
    private bool _hasReviewItems;
    /// <summary>
    /// Same pattern as HasWriteRows: notifying, changed only from inside this class.
    /// </summary>
    public bool HasReviewItems
    {
        get => _hasReviewItems;
        private set => SetProperty(ref _hasReviewItems, value);
    }

    public ObservableCollection<AwaitingPhotoItem> AwaitingPhotos { get; } = [];
    private bool _hasAwaitingPhotos;
    /// <summary>
    /// Same pattern as HasWriteRows: notifying, changed only from inside this class.
    /// </summary>
    public bool HasAwaitingPhotos
    {
        get => _hasAwaitingPhotos;
        private set => SetProperty(ref _hasAwaitingPhotos, value);
    }

    /// <summary>
    /// Asks the host to attach a photo — the platform layer owns the picker.
    /// </summary>
    public event EventHandler<SpellingPlayRequest>? AttachPhotoRequested;

    /// <summary>
    /// Clears the review rows and lowers their flag together so the two always agree.
    /// </summary>
    private void ClearReview() { ReviewRows.Clear(); HasReviewItems = false; }

    /// <summary>Runs the host's media picker for the given run.</summary>
    [RelayCommand]
    private void AttachPhoto(AwaitingPhotoItem item) =>
        AttachPhotoRequested?.Invoke(this, new SpellingPlayRequest(item.Mode, item.BookId, item.SectionIndex, item.Language,
            SessionId: item.SessionId, ReaderAuthUserId: item.ReaderAuthUserId) { OpenPhotoPicker = true });

    /// <summary>The portfolio's current reader, list and section, as a share or reopen request.</summary>
    private WordListReportRequest CurrentWordListReportRequest() =>
        new(SelectedReader?.Id ?? Guid.Empty, SelectedList?.BookId, SelectedSection?.SectionIndex);

    /// <summary>
    /// Passes Strings.L an English fallback for each known key. Any other key uses the key itself
    /// as its fallback. The languageLabel fallback template is only the argument placeholder, so
    /// the language code passed as the argument takes its place.
    /// </summary>
    private static string L(string key, params object?[] args) => Strings.L(key, key switch
    {
        "db.wordlist.shareSummaryNoFile" => "Flash cards, games and tests on this word list.",
        "db.wordlist.languageLabel" => "{0}",
        _ => key,
    }, args);

    private readonly record struct RowLabels(bool Lesson, bool Reader, bool List);
}
