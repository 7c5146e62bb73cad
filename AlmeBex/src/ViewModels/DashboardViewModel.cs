using System.Collections.ObjectModel;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;

using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Recording;
using AlmeBex.Services;

namespace AlmeBex.ViewModels;

/// <summary>
/// The signed-in reader's home screen — an activity list
/// over the cloud's own sessions and book metrics, in plainspoken, non-judgmental language.
///
/// <para>
/// Every figure traces to one of the phase-3 sessions or to the CloudReader profile list — there
/// is no client-side session store to aggregate; the reader's local database is book content and
/// working state only (spec § Data sources and gaps).
/// </para>
/// </summary>
public partial class DashboardViewModel : ObservableObject
{
    private readonly ISessionRepository _sessions; private readonly IUserRepository _users;
    private readonly IBookRepository _books; private readonly ISpellingSessionRepository? _spelling;
    private readonly IFlashcardSessionRepository? _flashcards;
    private readonly IGameResultRepository? _games; private readonly IWordListTestRepository? _tests;
    private readonly IListeningSessionRepository? _listening; private readonly IOralSessionRepository? _oral;
    private readonly IRecallCheckRepository? _recallChecks;
    private readonly SpellingListTitles? _listTitles;
    private readonly ILogger<DashboardViewModel> _logger;

    /// <summary>Activity rows, newest first. Every row names the child it belongs to — the
    /// dashboard aggregates across children, so no surface shows rows you can't attribute.</summary>
    public ObservableCollection<ActivityRow> Activities { get; }

    /// <summary>The reader filter. "Everyone" aggregates across profiles; one profile scopes.</summary>
    public ObservableCollection<ReaderOption> Readers { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EmptyStateText))]
    private ReaderOption selectedReader;

    /// <summary>
    /// Setting SelectedReader from code raises OnSelectedReaderChanged, which would start a load.
    /// This flag stops that while SyncReaderOptions rebuilds the list, because its caller
    /// dispatches its own refresh right after.
    /// </summary>
    private bool _suppressReaderReload;

    /// <summary>The filter option that aggregates across every profile.</summary>
    private static ReaderOption AllReaders => new(string.Empty, "Everyone");

    private void SyncReaderOptions(IReadOnlyList<User> users)
    {
        // Keep the current selection if that person is still here; otherwise fall back to Everyone.
        var keep = SelectedReader?.Id; _suppressReaderReload = true;
        // Clearing Readers can null out a bound selection; OnSelectedReaderChanged ignores null
        // values.
        Readers.Clear(); Readers.Add(AllReaders); foreach (var u in users) Readers.Add(new ReaderOption(u.Id.ToString(), u.DisplayName ?? u.Username));
        // Matched by Id, not by instance, because AllReaders builds a new option on every access.
        // Readers[0] is always Everyone, since it was added first just above.
        SelectedReader = Readers.FirstOrDefault(r => r.Id == keep) ?? Readers[0];
        _suppressReaderReload = false;
    }

    /// <summary>
    /// The name is looked up in Readers by Id, falling back to "this reader" when no option carries
    /// that Id.
    /// </summary>
    public string EmptyStateText => SelectedReader?.Id is { Length: > 0 } id
        ? $"No reading yet for {Readers.FirstOrDefault(r => r.Id == id)?.Name ?? "this reader"}. Start a book or a practice list to see progress here."
        : "Nothing here yet. Start a book or a practice list and reading progress will show up here.";

    [ObservableProperty] private bool isLoading;
    [ObservableProperty] private string? errorMessage;
    [ObservableProperty] private bool isEmpty;

    public DashboardViewModel(ISessionRepository sessions, IUserRepository users, IBookRepository books,
        ILogger<DashboardViewModel> logger, ISpellingSessionRepository? spelling = null,
        IFlashcardSessionRepository? flashcards = null,
        IGameResultRepository? games = null, IWordListTestRepository? tests = null,
        IShareService? share = null, IPageRepository? pages = null,
        IUnfinishedRecordingStore? recordings = null, IReadingAnalysisRegistry? analyses = null,
        ICurrentUserContext? user = null, IListeningSessionRepository? listening = null,
        IOralSessionRepository? oral = null, IRecallCheckRepository? recallChecks = null,
        ISpellingBookRepository? spellingBooks = null)
    {
        _sessions = sessions; _users = users; _books = books; _spelling = spelling;
        // List titles are read from the library's pages, so they stay null without a page repository.
        _listTitles = pages is not null ? new SpellingListTitles(pages, logger, spellingBooks) : null;
        _flashcards = flashcards;
        // Any IShareService that is not a PageReportShare leaves _share null, which keeps CanShare
        // false.
        _games = games; _tests = tests; _share = share as PageReportShare;
        _recordings = recordings; _analyses = analyses; _user = user;
        _listening = listening; _oral = oral; _recallChecks = recallChecks;
        // GetForCurrentThread only yields a queue on a thread that has one, so construct this on
        // the UI thread. The queued first load runs after the constructor finishes, once
        // Activities and Readers exist.
        _logger = logger; _ui = DispatcherQueue.GetForCurrentThread(); _ui.TryEnqueue(DispatchRefresh);
        Activities = new(); Readers = new();
        Readers.Add(AllReaders);

        // Re-aggregates when the signed-in account's profiles change (a profile added/removed
        // from the Users page) — the user might already be on the dashboard. On the UI thread.
        _users.Changed += (_, _) => _ui.TryEnqueue(DispatchRefresh);
    }

    // -- Share this page (spec § Share this page) --------------------------------------------

    private readonly PageReportShare? _share;

    /// <summary>True while the report PDF is being captured and uploaded.</summary>
    [ObservableProperty] private bool isSharing;

    private readonly IUnfinishedRecordingStore? _recordings;
    private readonly IReadingAnalysisRegistry? _analyses;
    private readonly ICurrentUserContext? _user;

    /// <summary>Whether there is anything to share yet.</summary>
    public bool CanShare => _share is not null && !IsEmpty;

    private static string ShareTitle => "Your reading progress";
    /// <summary>
    /// A blank Id is the Everyone option, so the summary switches to the family-wide wording.
    /// </summary>
    private string ShareSummary => !string.IsNullOrWhiteSpace(SelectedReader?.Id)
        ? $"Reading progress for {SelectedReader!.Name} — {Activities.Count} recent reading sessions"
        : $"Reading progress — {Activities.Count} recent reading sessions across the family";

    /// <summary>Reported by the view when the page capture itself failed — a defect, distinct from
    /// the oversize limit the capture check reports below. Kept off the button handler so the view
    /// holds no direct Sentry/analytics dependency.</summary>
    public void ReportShareCaptureFailed(Exception ex, bool tooLarge) =>
        (_share as PageReportShare)?.ReportCaptureFailure(ex, tooLarge);

    [ObservableProperty] private bool hasWaitingRecording;
    [ObservableProperty] private string waitingRecordingText="";

    /// <summary>Off the main thread, off the UI constructor — nothing that can wait loads there.</summary>
    private readonly DispatcherQueue _ui;

    [RelayCommand] private async Task RefreshAsync() => await LoadAsync();

    /// <summary>The filter option for one reader, or Everyone with an empty Id.</summary>
    public sealed partial record ReaderOption(string Id, string Name);

    /// <summary>
    /// Refills the reader filter from the family's profiles and the activity list from the
    /// selected reader's reading sessions (everyone's for Everyone), newest first.
    /// </summary>
    public async Task LoadAsync()
    {
        IsLoading = true; ErrorMessage = null;
        try
        {
            var users = _user is { IsAuthenticated: true }
                ? await _users.GetByFamilyIdAsync(_user.FamilyId, CancellationToken.None)
                : [];
            SyncReaderOptions(users);
            var names = users.ToDictionary(u => u.Id, u => u.DisplayName ?? u.Username);
            var sessions = Guid.TryParse(SelectedReader?.Id, out var readerId)
                ? await _sessions.GetForUserAsync(readerId)
                : await _sessions.GetForFamilyAsync();
            Activities.Clear();
            foreach (var s in sessions.OrderByDescending(s => s.StartedAt))
            {
                Activities.Add(new ActivityRow
                {
                    KindText = "Reading",
                    ReaderName = names.GetValueOrDefault(s.UserId, "Reader"),
                    Title = s.BookTitleSnapshot ?? "Untitled book",
                    ResultText = s.EndedAt is null ? "Not finished" : "Finished",
                    DurationText = s.EndedAt is { } end ? $"{Math.Max(1, (int)Math.Round((end - s.StartedAt).TotalMinutes))} min" : null,
                    WhenText = s.StartedAt.ToLocalTime().ToString("ddd d MMM, HH:mm"),
                    When = s.StartedAt,
                });
            }
            IsEmpty = Activities.Count == 0;
            OnPropertyChanged(nameof(CanShare));
            OnPropertyChanged(nameof(EmptyStateText));
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>The home screen asks for a reload each time it comes on screen, so new work on another
    /// device shows up without a manual refresh.</summary>
    public void Refresh() => DispatchRefresh();
    /// <summary>
    /// The async lambda's exceptions would otherwise go nowhere, so they are logged here and shown
    /// through ErrorMessage.
    /// </summary>
    private void DispatchRefresh() => _ui.TryEnqueue(async () =>
    {
        try { await LoadAsync(); }
        catch (Exception ex) { _logger.LogError(ex,"Dashboard load failed"); ErrorMessage=ex.Message; }
    });

    partial void OnSelectedReaderChanged(ReaderOption value)
    {
        // Programmatic re-selection while re-syncing the filter list keeps the current load.
        if (_suppressReaderReload || value is null) return;
        DispatchRefresh();
    }
}
