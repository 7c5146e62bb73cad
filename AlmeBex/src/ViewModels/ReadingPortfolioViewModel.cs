using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Velbelor.Charting;
using Velbelor.Telemetry;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media.Imaging;
using AlmeBex.Core.Analytics;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Learning;
using AlmeBex.Core.Navigation;
using AlmeBex.Core.Teaching;
using AlmeBex.Core.Recall;
using AlmeBex.Services;

namespace AlmeBex.ViewModels;

public partial class ReadingPortfolioViewModel : ObservableObject
{
    private const int MaxChartWidth = 720;
    private const int MinChartWidth = 320;

    private int _chartWidth;
    private PlotSpec? _lastChartSpec;

    private const int WeeksWindow = 12;
    private const int MonthsWindow = 12;

    private readonly ISessionRepository _sessions;
    private readonly IUserRepository _users;
    private readonly IReaderAccessGrantRepository? _grants;

    /// <summary>
    /// A deep-link request awaiting the next load.
    /// </summary>
    private ReadingPortfolioRequest? _pendingRequest;

    private readonly IBadgeRepository _badges;
    private readonly IBookRepository _books;
    private readonly IPageRepository _pages;
    private readonly IBookReadingGradeRepository? _bookGrades;
    private readonly IAuthService _auth;
    private readonly ILogger<ReadingPortfolioViewModel> _logger;
    private readonly IViewSelectionMemory _selectionMemory;
    private ReadingPortfolioSelection? _restore;
    private bool _restoreRecalled;
    private readonly ISpellingBookRepository? _spellingBooks;
    private readonly ISpellingSessionRepository? _spellingSessions;
    private readonly IOralSessionRepository? _oral;
    private readonly IRecallCheckRepository? _recallChecks;
    private readonly IListeningSessionRepository? _listening;
    /// <summary>
    /// Oral readings for the selected learner, every entry point.
    /// </summary>
    public ObservableCollection<OralHistoryRow> OralRows { get; } = new();

    [ObservableProperty] private bool hasOralRows;

    /// <summary>
    /// Set when the reader browses someone else's perspective: the saved
    /// readings listed here cover a narrower window than the
    /// known-units history. Empty for your own reading, where the lists are complete.
    /// </summary>
    [ObservableProperty] private string? _listCoverageNote;
    /// <summary>
    /// Guards <see cref="OnSelectedReaderChanged"/> while we swap the reader's
    /// language filter in programmatically (an aggregate-view recount), so that
    /// does not recurse into a reload.
    /// </summary>
    private bool _suppressReload;


    /// <summary>Readers offered in the picker: self plus active guardian grants.</summary>
    public ObservableCollection<ReaderOption> Readers { get; } = new();
    public ObservableCollection<BadgeTile> Badges { get; } = new();
    public ObservableCollection<ReadingHistoryRow> ReadingRows { get; } = new();

    [ObservableProperty] private bool hasReadingRows;
    [ObservableProperty] private BitmapImage? hskChartImage;

    [ObservableProperty] private bool hasHskSeries;
    [ObservableProperty] private bool isLoading;
    [ObservableProperty] private string? errorMessage;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasReader))] private ReaderOption? selectedReader;
    [ObservableProperty] private int intervalIndex;
    /// <summary>Languages offered as views: each language alone, then "All together".</summary>
    public ObservableCollection<LanguagePickOption> LanguageChoices { get; } = new();

    [ObservableProperty] private LanguagePickOption? selectedLanguage;

    [ObservableProperty] private bool showLanguagePicker;

    /// <summary>The language picker's list, as the page binds it.</summary>
    public ObservableCollection<LanguagePickOption> Languages => LanguageChoices;

    /// <summary>The view picker's position: all activities, oral only, or readings only.</summary>
    [ObservableProperty] private int selectedViewIndex;

    private const int AllViews = 0;
    private const int OralView = 1;
    private const int ReadingView = 2;

    /// <summary>The reading history, as the page binds it.</summary>
    public ObservableCollection<ReadingHistoryRow> History => ReadingRows;

    /// <summary>The books read most in the period.</summary>
    public ObservableCollection<ReadingHighlight> Highlights { get; } = new();

    /// <summary>The oral sessions the readings are talked over in.</summary>
    public ObservableCollection<OralHistoryRow> References => OralRows;

    public string ReferenceCount => OralRows.Count == 1 ? "1 oral session" : $"{OralRows.Count} oral sessions";

    /// <summary>The newest readings, oral and listening sessions together.</summary>
    public ObservableCollection<ActivityEntry> RecentActivity { get; } = new();

    private const int RecentActivityCount = 8;

    /// <summary>The reader's saved listening sessions, each opening its report.</summary>
    public ObservableCollection<ListeningHistoryRow> ListeningRows { get; } = new();

    [ObservableProperty] private bool hasListeningRows;

    /// <summary>
    /// Remembered language selection awaiting its reapplication, set by
    /// <see cref="RecallSelection"/> and applied once the language list
    /// for the recalled reader has been rebuilt.
    /// </summary>
    private string? _restoreLanguageCode;
    private bool _restoreLanguagePending;

    [ObservableProperty] private bool includeEchoReads;

    [ObservableProperty] private string readingsText = "Loading…";
    [ObservableProperty] private string averageText = "—";
    [ObservableProperty] private string bestText = "—";
    [ObservableProperty] private int earnedCount;
    [ObservableProperty] private bool canPickReader;

    private readonly IReadOnlyList<string> _intervalOptions;
    private readonly DispatcherQueue _ui;

    /// <summary>
    /// Interval labels offered in the picker, built once in the constructor.
    /// </summary>
    public IReadOnlyList<string> IntervalOptions => _intervalOptions;

    /// <summary>
    /// The noun for the selected interval, via <see cref="IntervalExtensions.Noun"/>.
    /// </summary>
    public string IntervalNoun => ((TrendInterval)IntervalIndex).Noun();

    public string TrendCaption => $"Average mastery % per {IntervalNoun}";

    /// <summary>
    /// Badge text for the selected interval.
    /// </summary>
    public string BadgeSummary => SummaryCadencePlanner.BadgeText(Interval);

    /// <summary>
    /// IntervalIndex is cast straight to TrendInterval, so picker positions must line up with the
    /// enum's values. An index outside the options gives a value the enum does not name.
    /// </summary>
    private TrendInterval Interval => (TrendInterval)IntervalIndex;

    public ReadingPortfolioViewModel(
        ISessionRepository sessions,
        IUserRepository users,
        IBadgeRepository badges,
        IBookRepository books,
        IPageRepository pages,
        IAuthService auth,
        ILogger<ReadingPortfolioViewModel> logger,
        IViewSelectionMemory selectionMemory,           
        IShareService? share = null,
        IReaderAccessGrantRepository? grants = null,
        IReaderCommentRepository? comments = null,
        IBookReadingGradeRepository? bookGrades = null,
        ISpellingBookRepository? spellingBooks = null,          
        ISpellingSessionRepository? spellingSessions = null,
        IOralSessionRepository? oral = null,
        IRecallCheckRepository? recallChecks = null,
        IListeningSessionRepository? listening = null)
    {
        _sessions = sessions;
        _listening = listening;
       
        _oral = oral;
        _recallChecks = recallChecks;
        _spellingBooks = spellingBooks;
        _spellingSessions = spellingSessions;
        _users = users;
        _grants = grants;
        _badges = badges;
        _books = books;
        _pages = pages;
        _auth = auth;
        _logger = logger;
        _selectionMemory = selectionMemory;    
        // The dispatcher is taken from the constructing thread. GetForCurrentThread returns null
        // on a thread without a dispatcher queue, so this model is built on the UI thread.
        _ui = DispatcherQueue.GetForCurrentThread();
        _comments = comments;
        _bookGrades = bookGrades;
        _share = new PageReportShare(share);
        // The order of these labels is the order IntervalIndex maps onto TrendInterval.
        _intervalOptions = new[] { "Week", "Month", "Term", "Year" };
    }

    /// <inheritdoc cref="IReaderCommentRepository"/> Null without Supabase.
    private readonly IReaderCommentRepository? _comments;
    [ObservableProperty]
    private ReaderCommentsSession? comments;

    private readonly PageReportShare _share;

    [ObservableProperty] private bool isSharing;
    [ObservableProperty] private string reportProvenanceText = string.Empty;

    private void OnCommentsChanged()
    {
        Comments = _comments is null || SelectedReader is null
            ? null
            : new ReaderCommentsSession(_comments, SelectedReader.Id, null, CommentAuthorship.Of(_auth), _auth.CurrentUserId,
                _auth.CurrentRole is UserRole.Admin or UserRole.Manager, canOpenReading: true, logger: _logger);
        if (Comments is not { } session) return;
        var readerId = SelectedReader!.Id;
        session.Mutated += async (_, _) => await LoadCommentsAsync(session, readerId);
        _ = LoadCommentsAsync(session, readerId);
    }

    /// <summary>Hands the comments panel the reader's comments.</summary>
    private async Task LoadCommentsAsync(ReaderCommentsSession session, Guid readerId)
    {
        try
        {
            session.Apply(await _comments!.ListForReaderAsync(readerId));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Comments for reader {ReaderId} could not be loaded", readerId);
        }
    }

    public event EventHandler<Guid>? ReadingRequested;

    /// <summary>
    /// Applies a deep-link request (avatar Perspective menu → "Their reading
    /// history") and reloads the report.
    /// </summary>
    public void Initialize(ReadingPortfolioRequest request)
    {
        // The request is held until the refresh picks it up. Execute does not wait, so Initialize
        // returns before the load finishes. If RefreshCommand is not an IAsyncRelayCommand,
        // nothing runs and the request waits for the next load.
        _pendingRequest = request;
        (RefreshCommand as IAsyncRelayCommand)?.Execute(null);
    }

    /// <summary>
    /// Sharing needs a finished load, no error and a selected reader.
    /// </summary>
    public bool CanShare => !IsLoading && ErrorMessage is null && HasReader;

    public string ShareTitle => $"Reading report for {SelectedReader?.Name}";

    /// <summary>
    /// Three summary lines joined with the platform's newline: readings, average, best.
    /// </summary>
    private string ShareSummary =>
        $"{ReadingsText}{System.Environment.NewLine}{AverageText}{System.Environment.NewLine}{BestText}";

    public void ReportShareCaptureFailed(Exception ex, bool tooLarge)
        => _logger.LogError(ex, "Unable to capture portfolio share image");

    /// <summary>
    /// Reapplies the learner and view choice remembered for this account.
    /// Remembered values are checked against the live lists; whatever cannot
    /// be matched falls back to the ordinary default.
    /// </summary>
    private void RecallSelection()
    {
        if (_restore is null)
        {
            return;
        }

        if (_restoreRecalled)
        {
            return;
        }

        // The flag is set before any property is assigned. Any change handler that calls back in
        // then returns early, and the restore runs at most once per recall.
        _restoreRecalled = true;

        var saved = _restore;

        // Interval and echo-reads are rehydrated even when the recalled reader is gone.
        LearnerInfo? isTeachingSelf = null;
        // isTeachingSelf stays null when there is no current user, and null is treated like
        // NotTeachingSelf below.
        _auth.GetCurrentUser()?.Ok(u => isTeachingSelf = _auth.IsTeachingSelf(u));
        // In teaching-self mode the interval comes from the per-learner map, keyed by reader id.
        // Otherwise it comes from the account-wide index. With no remembered value it falls back
        // to 0, the first picker option ("Week").
        IntervalIndex = isTeachingSelf switch
        {
            NotTeachingSelf or null when saved.IntervalIndex is not null
                => saved.IntervalIndex.Value,
            NotTeachingSelf or null
                => 0,
            TeachingSelf per when saved.PerLearnerIntervals
                                       .TryGetValue(per.ReaderUserId, out var perIndex) is true
                => perIndex,
            TeachingSelf
                => 0,
        };
        IncludeEchoReads = saved.IncludeEchoReads;

        // The remembered reader is matched by id against the live picker list. When it is gone,
        // the interval and echo setting above still apply and the default reader stays selected.
        var recallReader = Readers.FirstOrDefault(r => r.ReaderUserId == saved.SelectedReaderId);
        if (recallReader is null)
        {
            return;
        }

        IntervalIndex = isTeachingSelf switch
        {
            NotTeachingSelf or null when saved.IntervalIndex is not null
                => saved.IntervalIndex.Value,
            NotTeachingSelf or null
                => 0,
            TeachingSelf per when saved.PerLearnerIntervals
                                       .TryGetValue(per.ReaderUserId, out var perIndex) is true
                => perIndex,
            TeachingSelf
                => 0,
        };

        // The reader is set before the language code is queued, so the code waits for the language
        // list that this reader builds.
        SelectedReader = recallReader;

        // Applied after the reader's language list has been rebuilt.
        _restoreLanguageCode = saved.BookLanguageCode;
        _restoreLanguagePending = true;

        // These assignments follow SelectedReader so the remembered interval is the final value,
        // whatever the reader change did to it. The per-learner lookup here is keyed on the
        // recalled reader.
        if (isTeachingSelf is TeachingSelf)
        {
            var perIndex = saved.PerLearnerIntervals
                .TryGetValue(recallReader.ReaderUserId, out var remembered)
                    ? remembered
                    : 0;
            IntervalIndex = perIndex;
        }
        if (isTeachingSelf is NotTeachingSelf || isTeachingSelf is null)
        {
            // A null saved index leaves the interval from the earlier assignment.
            if (saved.IntervalIndex is { } intervalIndex)
            { IntervalIndex = intervalIndex; }
        }
        // Assigned again for the same reason as the interval: it must be the last value after the
        // reader switch.
        IncludeEchoReads = saved.IncludeEchoReads;
    }

    /// <summary>
    /// Snapshots the current selection for this account.
    /// </summary>
    private void RememberSelection()
    {
        if (_auth.CurrentUserId is not { } me || _suppressReload)
        {
            return;
        }

        // The interval is also kept for the selected learner, which a reader's own account recalls.
        var perLearner = new Dictionary<Guid, int>(
            _selectionMemory.Recall<ReadingPortfolioSelection>(me)?.PerLearnerIntervals ?? new Dictionary<Guid, int>());
        if (SelectedReader is { } reader)
        {
            perLearner[reader.ReaderUserId] = IntervalIndex;
        }
        _selectionMemory.Remember(me, new ReadingPortfolioSelection(
            SelectedReader?.Id, IntervalIndex, IncludeEchoReads, SelectedLanguage?.Code) { PerLearnerIntervals = perLearner });
    }

    private void BuildSummary(IReadOnlyList<TrendPoint> points)
    {
        // All three summary texts come from the same points, so the shared summary stays
        // consistent.
        ReadingsText = SummaryCadencePlanner.ListsText(points);
        AverageText = SummaryCadencePlanner.AverageText(points);
        BestText = SummaryCadencePlanner.BestText(points);
    }

    /// <summary>Known-units measures, highest weighting first.</summary>
    public ObservableCollection<KnownUnitsCard> KnownUnits { get; } = new();

    [ObservableProperty] private bool hasKnownUnits;
    [ObservableProperty] private string knownUnitsCaption = string.Empty;

    /// <summary>
    /// Known-units curves read at most this many readings back.
    /// </summary>
    public const int KnownUnitsReadingCap = 200;

    public const int RecallRunCap = 200;

    /// <summary>
    /// Gain lookback in days for every chart card, regardless of the
    /// selected trend interval (the interval affects which sessions the
    /// chart plots, not how much retest history backs a card's gain).
    /// </summary>
    private const int GainLookbackDays = 30;

    private void ClearKnownUnits()
    {
        // The flag and caption are cleared together with the cards so the view never shows a
        // caption without cards.
        KnownUnits.Clear();
        HasKnownUnits = false;
        KnownUnitsCaption = string.Empty;
    }

    /// <summary>
    /// Adds a recognised-words series to its known-units card, or folds it
    /// into the card's preview.
    /// </summary>
    private static void AddRecognised(KnownUnitsCard card, RecognisedWordsSeries series)
    {
        if (TakeRecognised(series.Points, series.BookId))
        {
            card.RecognisedSeries.Add(series);
        }
        else
        {
            // An existing preview with results is reused. Otherwise one is built from the series,
            // and if neither exists there is nothing to fold.
            var preview = card.Preview is { Results.Count: > 0 } p
                ? p
                : TakeRecognised(series.Points, series.BookId) is { } stacked
                    ? new KnownUnitsPoint(series.BookId, stacked.Darab, stacked.Question,
                        double.MaxValue, series.Points, stacked)
                    : null;
            if (preview is null)
            {
                return;
            }

            var results = preview.Results.ToList();
            // The preview is recomputed from its full result list, with the preview's count passed
            // as the recognised total.
            var run = SummaryCadencePlanner.CalculateFromResults(
                results,
                compositeQuestion: null,
                totalRecognised: preview.Darab);
            card.Preview = new KnownUnitsPoint(series.BookId, run.Correct, run.Question,
                run.ScorePercent, series.Points, run);
        }
    }

    /// <summary>
    /// Turns PNG bytes into a BitmapImage through an in-memory stream.
    /// </summary>
    private static async Task<BitmapImage?> RenderAsync(byte[] png)
    {
        using var stream = new MemoryStream(png).AsRandomAccessStream();
        var image = new BitmapImage();
        await image.SetSourceAsync(stream);
        return image;
    }
}
