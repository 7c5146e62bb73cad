using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Reassign;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Comprehension;
using AlmeBex.Core.Listening;
using ReportRequest = AlmeBex.ViewModels.ListeningSessionReportRequest;

namespace AlmeBex.ViewModels;

/// <summary>
/// Backs ListeningSessionReport (sessions-management R5): the ONE view of a saved listening
/// session, opened from the sessions list and from the reading-session viewer. It carries
/// everything the session recorded BESIDE the answers (the <c>listening_sessions</c> row) — when
/// it ran, the transcript page, the score with its <c>/N</c> scale, the passage excerpt, the
/// device-voice caveat — and the answers at the version the listener played.
///
/// Same rule as the acquisition report it mirrors (research §`R4` parity) and the one every other
/// read-only surface here follows: the wording lives in this view model, interpolated per
/// culture, and the view only renders it. The modal mode adds one thing the read-only summaries
/// don't expose — each answer's recorded outcome against the live key — so the instructor can
/// flip what the live diff can't score (the ASR false-negative, the context-blind
/// independent-marking matcher; research §`R5`).
/// </summary>
public partial class ListeningSessionReportViewModel : ObservableObject
{
    private readonly IListeningSessionRepository _listening;
    /// <summary>
    /// The optional services may be null. Callers that omit them get a report that still loads and
    /// only lacks the reassign and correct paths.
    /// </summary>
    private readonly IActivityReassignService? _reassign;
    private readonly IUserRepository? _users;
    private readonly IAuthService? _auth;
    private readonly ILogger<ListeningSessionReportViewModel> _logger;
    private ReportRequest _request;
    private ListeningSession? _session;

    public ListeningSessionReportViewModel(
        IListeningSessionRepository listening,
        ILogger<ListeningSessionReportViewModel> logger,
        IActivityReassignService? reassign = null,
        IUserRepository? users = null,
        IAuthService? auth = null)
    {
        _listening = listening;
        _logger = logger;
        // cloud-management-reassignment-v1: the ACTOR's repository/service, so the modal can be
        // handed to a class; nulls keep it non-apply-capable rather than broken.
        _reassign = reassign;
        _users = users;
        _auth = auth;
    }

    public event EventHandler? Reassigned;

    [ObservableProperty]
    public partial bool IsLoading { get; set; }

    [ObservableProperty]
    public partial string? ErrorMessage { get; set; }

    [ObservableProperty]
    public partial string ReaderName { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string? BookTitle { get; set; }

    [ObservableProperty]
    public partial string WhenText { get; set; } = string.Empty;

    /// <summary>"Page 47" — empty when the listening recorded none.</summary>
    [ObservableProperty]
    public partial string PageText { get; set; } = string.Empty;

    /// <summary>"2/4" — the score the session recorded, against its denominator.</summary>
    [ObservableProperty]
    public partial string ScoreText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string PassageText { get; set; } = string.Empty;

    /// <summary>
    /// "Listened 2 times (min 2, max 3)" — the per-question attempt counter's recorded distribution
    /// (adaptive-listening-playback §`R11`), dehydrated by wording the way every other headline
    /// field is. A session with no list behind it shows none.
    /// </summary>
    [ObservableProperty]
    public partial string PlaysText { get; set; } = string.Empty;

    /// <summary>"Played by: Daniel (on-device)" — empty when there is nothing honest to credit.</summary>
    [ObservableProperty]
    public partial string VoiceText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool ShowsScore { get; set; }

    [ObservableProperty]
    public partial bool ShowsDeviceVoiceCaveat { get; set; }

    /// <summary>
    /// True when the session recorded no score row at all — the listener quit before grading
    /// (hotfix-plan-2026-07-17 H1). Collapsed for sessions whose score column is absent (legacy
    /// sync), so they don't read as falsely un-scored.
    /// </summary>
    [ObservableProperty]
    public partial bool ShowsNotScored { get; set; }

    // ---------------------------------------------------- admin-session-reassignment-v1 (A6) + R8

    /// <summary>Admin-gated reassignment entry (A6) — the trio can override unconditionally.</summary>
    [ObservableProperty]
    public partial bool CanReassign { get; set; }

    /// <summary>
    /// Owner-or-admin correction authority (listening-auto-marking-and-corrective-marking R8): the
    /// trio corrects any distribution; the LEARNER only her own, through the acquisition rule, so
    /// the entry stays where the listener can reach it.
    /// </summary>
    [ObservableProperty]
    public partial bool CanCorrect { get; set; }

    [ObservableProperty]
    public partial bool ShowsCorrected { get; set; }

    [ObservableProperty]
    public partial string CorrectedByText { get; set; } = string.Empty;

    /// <summary>Set when a flip changes the outcome of the just-opened report.</summary>
    [ObservableProperty]
    public partial bool IsDirty { get; set; }

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
    public bool HasPage => !string.IsNullOrEmpty(PageText);
    public bool HasBook => !string.IsNullOrEmpty(BookTitle);
    public bool HasAnswers => Answers.Count > 0;

    public ObservableCollection<ListeningAnswerVm> Answers { get; } = [];

    /// <summary>
    /// The Has* flags have no backing field, so each source change must raise its flag or bindings
    /// on it go stale.
    /// </summary>
    partial void OnErrorMessageChanged(string? value) => OnPropertyChanged(nameof(HasError));

    partial void OnBookTitleChanged(string? value) => OnPropertyChanged(nameof(HasBook));

    partial void OnPageTextChanged(string value) => OnPropertyChanged(nameof(HasPage));

    /// <summary>
    /// Every per-answer flip marks the report dirty and recomputes the score line.
    /// </summary>
    private void OnAnswerChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A change to CorrectedCorrect also raises OutcomeGlyph, IsCorrected and IsMarkedCorrect.
        // Filtering to IsMarkedCorrect (and IsIncluded) keeps it to one recount per flip instead of four.
        if (e.PropertyName is not (nameof(ListeningAnswerVm.IsMarkedCorrect) or nameof(ListeningAnswerVm.IsIncluded))
            || sender is not ListeningAnswerVm item)
        {
            return;
        }

        IsDirty = true;
        RecomputeScore();
    }

    private void RecomputeScore()
    {
        // A session shown without a score keeps its score line blank, so flips never invent a
        // score for it.
        if (!ShowsScore)
        {
            return;
        }

        // Both counters start at zero, so an empty answer list yields "0/0" rather than skipping
        // the update.
        var numerator = 0;
        var denominator = 0;
        foreach (var a in Answers.Where(a => a.IsIncluded))
        {
            // Every included answer counts toward the denominator, blank ones included. For example,
            // three answers with two marked correct give "2/3".
            denominator++;
            // An answer with no recorded correction reads as not correct here, so it counts as
            // wrong once a recount runs.
            if (a.IsMarkedCorrect)
            {
                numerator++;
            }
        }

        // The recount replaces the recorded score text, so after the first flip the line reflects
        // the marks shown and no longer the stored figure.
        ScoreText = $"{numerator}/{denominator}";
    }

    internal void Apply(ListeningSession session)
    {
        _session = session;
        OnPropertyChanged("Answers");

        Answers.Clear();
    }

    /// <summary>Chooses the session <see cref="LoadAsync"/> shows.</summary>
    public void Initialize(ReportRequest request) => _request = request;

    /// <summary>Reads the session named by the request and shows it.</summary>
    public async Task LoadAsync()
    {
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            var session = await _listening.GetAsync(_request.SessionId);
            ReaderName = _request.ReaderName;
            BookTitle = _request.BookTitle;
            WhenText = session.StartedAt.ToLocalTime().ToString("f");
            PageText = session.PageNumber is { } page ? $"Page {page}" : string.Empty;
            PassageText = session.PassageText;
            PlaysText = $"Listened {session.PlaysUsed} time{(session.PlaysUsed == 1 ? "" : "s")}";
            VoiceText = session.VoiceId is { Length: > 0 } voice ? $"Played by: {voice} ({session.VoiceKind})" : string.Empty;
            ShowsScore = session.Scored;
            ShowsNotScored = !session.Scored;
            var score = session.HasCorrections ? session.CorrectedScore : session.Score;
            ScoreText = $"{score.Correct}/{score.Total}";
            ShowsCorrected = session.HasCorrections;
            CanCorrect = _auth?.CurrentUserId is { } me && (me == session.UserId || _auth.CurrentRole == UserRole.Admin);
            CanReassign = _reassign is not null && _users is not null && _auth?.CurrentRole == UserRole.Admin;
            Apply(session);
            var corrections = session.Overrides.ToDictionary(o => o.ItemOrdinal, o => o.MarkedCorrect);
            foreach (var item in session.Items)
            {
                var answer = new ListeningAnswerVm(item,
                    corrections.TryGetValue(item.QuestionIndex, out var marked) ? marked : item.IsCorrect, CanCorrect);
                answer.PropertyChanged += OnAnswerChanged;
                Answers.Add(answer);
            }
            OnPropertyChanged(nameof(HasAnswers));
            IsDirty = false;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load listening session {SessionId}", _request.SessionId);
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Stores the answers' corrections; false when there is no session to store them on.</summary>
    public async Task<bool> SaveCorrectionAsync(ListeningAnswerVm item)
    {
        if (_session is null)
            return false;
        var overrides = Answers
            .Where(a => a.CorrectedCorrect is not null)
            .Select(a => new ListeningAnswerOverride(a.QuestionIndex, a.CorrectedCorrect!.Value, default, DateTimeOffset.UtcNow))
            .ToList();
        await _listening.SetOverridesAsync(_session.Id, overrides);
        IsDirty = false;
        return true;
    }

    /// <summary>The family's readers the session can be moved to.</summary>
    public async Task<IReadOnlyList<ReaderOption>> GetReassignOptionsAsync() =>
        _users is null ? [] : (await ActivityReassignSupport.BuildOptionsAsync(_users))
            .Where(o => o.Id != _session?.UserId).ToList();

    /// <summary>Moves the session to <paramref name="option"/>'s reader.</summary>
    public async Task ReassignToReaderAsync(ReaderOption option)
    {
        if (_reassign is null || _session is null)
            return;
        await _reassign.ReassignAsync(ActivityKind.Listening, _session.Id, option.Id);
        ReaderName = option.Name;
        Reassigned?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>
/// One recorded answer in the report list — immutable display fields, plus the per-answer
/// outcome flip the modal mode needs (the ASR false-negative's manual correction).
///
/// The seed is the resolved outcome — a committed correction's if the attempt was corrected.
/// </summary>
public sealed partial class ListeningAnswerVm : ObservableObject
{
    private readonly ComprehensionItem _item;

    public ListeningAnswerVm(ComprehensionItem item, bool? corrected, bool canCorrect)
    {
        _item = item;
        // The card is seeded with the marker's result against the live key, but showsOutcome is
        // off. This row shows the outcome through OutcomeGlyph instead, so the two marks never
        // appear side by side.
        Shared = new ComprehensionAnswerVm(
            item,
            ComprehensionAnswerMarker.Mark(item, item.ValidAnswers, item.SuggestedAnswer),
            false, showsOutcome: false, canToggle: canCorrect);
        CanCorrect = canCorrect;
        CorrectedCorrect = corrected;
    }

    /// <summary>The SAME answer card the acquisition report renders, read-only — surface
    /// parity (research §`R4`).</summary>
    public ComprehensionAnswerVm Shared { get; }

    public int QuestionIndex => _item.QuestionIndex;

    public string Prompt => _item.Prompt;

    /// <summary>The learner's recorded answer; empty means the question was LEFT BLANK.</summary>
    public string AnswerText => Shared.LearnerTypedText;

    /// <summary>
    /// False means the question was left blank, not that the text failed to load.
    /// </summary>
    public bool HasAnswerText => !string.IsNullOrEmpty(AnswerText);

    public bool CanCorrect { get; }

    /// <summary>✓/✗/— — the answer's OUTCOME, the same mark the acquisition side uses.</summary>
    public string OutcomeGlyph => CorrectedCorrect switch
    {
        true => "✓",
        false => "✗",
        _ => "—",
    };

    /// <summary>True once a correction has been recorded for this answer.</summary>
    public bool IsCorrected => CorrectedCorrect.HasValue;

    public bool IsMarkedCorrect
    {
        // A null correction (none recorded) reads as false, the same as an explicit "wrong".
        get => CorrectedCorrect == true;
        // The setter only forwards to the shared card. The value read back always comes from
        // CorrectedCorrect, so setting this does not change the getter by itself.
        set => Shared.Toggle(value);
    }

    /// <summary>Whether the answer counts toward the report's score line; all do until unticked.</summary>
    [ObservableProperty]
    public partial bool IsIncluded { get; set; } = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OutcomeGlyph))]
    [NotifyPropertyChangedFor(nameof(IsCorrected))]
    [NotifyPropertyChangedFor(nameof(IsMarkedCorrect))]
    public partial bool? CorrectedCorrect { get; set; }
}
