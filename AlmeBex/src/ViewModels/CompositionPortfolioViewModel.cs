/*
 * Loads a learner's composition attempts and the findings still standing on them, then derives
 * everything the page binds to: the pieces newest first, recurring finding categories, trend bars
 * with a matching timeline, summary labels, and an overview with a writing card and a retelling
 * card. LoadAsync is the entry point. It fills _all and _liveFindings first, because RebuildTrend,
 * RebuildSummary and RebuildOverviewAsync all read those two fields, and the scores depend on the
 * findings. Switching ByMonth rebuilds only the trend and timeline from the cached attempts,
 * without fetching again. The commands send navigation messages or raise PieceOpened with the
 * attempt's id.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Composition;
using AlmeBex.Core.ViewModels.Navigation;

namespace AlmeBex.ViewModels;

/// <summary>
/// The composition portfolio surface. It is learner-only and shows the learner's writing
/// pieces with their length and confirmed status, the learner's own error profile, and a
/// recurring-error digest. "By month" is a client bucketing switch over the same set of
/// attempts.
/// </summary>
public partial class CompositionPortfolioViewModel : ObservableObject
{
    private readonly ICompositionRepository _compositions;
    private readonly IAuthService _auth;
    private readonly ILogger<CompositionPortfolioViewModel> _logger;
    /// <summary>
    /// Optional; when it is null, the retelling card reports zero sessions and no feedback is
    /// fetched.
    /// </summary>
    private readonly IOralSessionRepository? _orals;

    /// <summary>
    /// Cached attempts, replaced on each successful load; every rebuild reads from this list rather
    /// than from the repository.
    /// </summary>
    private readonly List<CompositionAttempt> _all = new();

    public CompositionPortfolioViewModel(
        ICompositionRepository compositions,
        IAuthService auth,
        ILogger<CompositionPortfolioViewModel> logger,
        IOralSessionRepository? orals = null)
    {
        _compositions = compositions;
        _auth = auth;
        _logger = logger;
        _orals = orals;
    }

    // ---- Pieces: every graded attempt, dated, its length named.

    public ObservableCollection<PieceRow> Pieces { get; } = new();

    /// <summary>
    /// Rebuilt in the same loop as Timeline, so the bars and timeline periods line up one to one.
    /// </summary>
    public ObservableCollection<TrendBar> Trend { get; } = new();

    /// <summary>
    /// One row per finding category that has more than one live finding.
    /// </summary>
    public ObservableCollection<RecurringRow> Recurring { get; } = new();

    [ObservableProperty] private bool _isBusy;

    [ObservableProperty] private bool _hasError;

    [ObservableProperty] private string? _errorMessage;

    /// <summary>
    /// False means week buckets; changing it calls RebuildTrend through OnByMonthChanged.
    /// </summary>
    [ObservableProperty] private bool _byMonth;

    [ObservableProperty] private string _summaryLabel = string.Empty;

    [ObservableProperty] private bool _hasNothingYet;

    [ObservableProperty] private string _errorRateLabel = string.Empty;

    [ObservableProperty] private bool _showsNoErrorRate;

    [ObservableProperty] private bool _hasRecurring;

    /// <summary>
    /// Height of the bar for the largest bucket value; other bars scale against it.
    /// </summary>
    private const double MaxBarPx = 120;

    partial void OnByMonthChanged(bool value) => RebuildTrend();

    /// <summary>Week buckets ride the learner's computed week start; month buckets the
    /// first of the month. Empty buckets are kept so the bars show the shape, not a gap.</summary>
    private void RebuildTrend()
    {
        Trend.Clear();

        IEnumerable<(DateTime Start, string Label)> buckets;
        if (ByMonth)
        {
            // With no attempts, the months start from now, so there is a single bucket for the
            // current month.
            var from = _all.Count == 0
                ? DateTime.UtcNow
                : _all.Min(a => a.StartedAt).UtcDateTime;
            // Truncating to the first of the month at midnight UTC makes AddMonths land on month
            // boundaries. The loop below then includes the current month, because its first day is
            // never later than now.
            from = new DateTime(from.Year, from.Month, 1, 0, 0, 0, DateTimeKind.Utc);

            var months = new List<(DateTime, string)>();
            for (var m = from; m <= DateTime.UtcNow; m = m.AddMonths(1))
            {
                months.Add((
                    m,
                    string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0:MMM}", m)));
            }
            buckets = months;
        }
        else
        {
            // Week buckets come from CompositionTrend and are labelled by CloudCopy.WhenWeek.
            buckets = CompositionTrend.WeekBuckets(_all)
                .Select(b => (b.WeekStart, CloudCopy.WhenWeek(b.WeekStart)));
        }

        // The loop below finds each bucket's point by matching Start exactly, so this call is
        // expected to return one point for each start it is given.
        var buckets_ = CompositionTrend.Trend(_all, buckets.Select(b => b.Start), ByMonth);

        // Largest value among buckets with data; a null value counts as 0, and DefaultIfEmpty
        // yields 0 when no bucket has data.
        var max = buckets_
            .Where(p => p.HasData)
            .Select(p => p.Value ?? 0)
            .DefaultIfEmpty(0)
            .Max();

        Timeline.Clear();
        foreach (var (start, label) in buckets)
        {
            // The bucket end is exclusive: the next month, or seven days after a week start.
            var end = ByMonth ? start.AddMonths(1) : start.AddDays(7);
            // The timeline average uses Score, which counts findings from _liveFindings, so it
            // only has meaning after LoadAsync has loaded them.
            Timeline.Add(new TimelinePeriod(label, ScoreLabel(AverageScore(_all.Where(a => a.StartedAt.UtcDateTime >= start && a.StartedAt.UtcDateTime < end)))));
            var point = buckets_.First(p => p.Start == start);
            // Buckets without data get a 4 px stub. With data, the minimum is 6 px. Example: a
            // value of 0.5 against a max of 0.8 gives 0.5 × 120 / 0.8 = 75 px.
            var height = point.HasData
                ? max <= 0
                    ? 6
                    : Math.Max(6, (int)Math.Round((point.Value ?? 0) * MaxBarPx / max))
                : 4;

            // The value is shown as a whole percentage in the current culture, or a dash when the
            // bucket is empty.
            Trend.Add(new TrendBar(
                label,
                Height: height,
                Value: point.HasData
                    ? string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0:P0}", point.Value)
                    : "—",
                HasData: point.HasData));
        }
    }

    private void RebuildSummary()
    {
        SummaryLabel = _all.Count == 0
            ? CloudCopy.CompositionSummaryEmpty
            : CloudCopy.CompositionSummary(_all.Count);

        HasNothingYet = _all.Count == 0;

        // Only attempts with RuledLines set feed the rule-versus-accuracy figure. When none
        // qualify or the try fails, the "none" label is shown and ShowsNoErrorRate is set.
        if (CompositionErrorProfile.TryRuleVsAccuracy(
                _all.Where(a => a.RuledLines.HasValue)
                    .Select(a => CompositionHandwriting.Decide(handwritingBoard: true, a.RuledLines)),
                out var ruledVsAccuracy))
        {
            ErrorRateLabel = AlmeBex.CloudCopy.CompositionRuleVsAccuracy(ruledVsAccuracy);
            ShowsNoErrorRate = false;
        }
        else
        {
            ErrorRateLabel = AlmeBex.CloudCopy.CompositionRuleVsAccuracyNone;
            ShowsNoErrorRate = true;
        }
    }

    /// <summary>
    /// Set in LoadAsync and read by Score; starts empty, so before a load no attempt has a finding
    /// counted against it.
    /// </summary>
    private IReadOnlyList<CompositionFinding> _liveFindings = [];

    /// <summary>Loads the writer's pieces and the findings still standing on them.</summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        // With no signed-in user, it returns without touching the busy or error flags or any
        // collection.
        if (_auth.CurrentUserId is not { } userId) return;
        IsBusy = true;
        HasError = false;
        try
        {
            // Both fetches finish before any cached state is cleared. A failure in either leaves
            // the previous pieces and findings in place.
            var attempts = await _compositions.GetForUserAsync(userId, ct: ct);
            _liveFindings = await _compositions.GetLiveFindingsForUserAsync(userId, ct);
            _all.Clear();
            _all.AddRange(attempts);
            Pieces.Clear();
            foreach (var attempt in _all.OrderByDescending(a => a.StartedAt)) Pieces.Add(new PieceRow(attempt));
            Recurring.Clear();
            // Groups live findings by category, keeps those seen more than once, most frequent
            // first, and labels each one through the catalog by the category's enum name.
            foreach (var group in _liveFindings.GroupBy(f => f.Category).Where(g => g.Count() > 1).OrderByDescending(g => g.Count()))
                Recurring.Add(new RecurringRow(LearningCriterionCatalog.LabelForName(group.Key.ToString()), group.Count()));
            HasRecurring = Recurring.Count > 0;
            // Trend and summary are rebuilt before the overview; all three read the freshly filled
            // _all.
            RebuildTrend();
            RebuildSummary();
            await RebuildOverviewAsync(userId, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter and propagates to the caller; the finally
            // block still clears IsBusy.
            _logger.LogWarning(ex, "Could not load the composition portfolio");
            HasError = true;
            ErrorMessage = "Could not load your pieces.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ---- Overview: the hero, the period timeline, the writing and the retelling cards.

    [ObservableProperty] private PortfolioOverview _overview = PortfolioOverview.Empty;

    /// <summary>One entry per week (or month) of the trend, with the pieces' average score.</summary>
    public ObservableCollection<TimelinePeriod> Timeline { get; } = new();

    /// <summary>Setting writing work is for the grown-ups of the family.</summary>
    public bool IsAssignCommandAvailable => _auth.CurrentRole is UserRole.Parent or UserRole.Teacher or UserRole.Manager or UserRole.Admin;

    /// <summary>Opens the assignments, where a retelling piece is set as work.</summary>
    [RelayCommand]
    private void AssignWriting() =>
        WeakReferenceMessenger.Default.Send(new PageNavigationRequestedMessage(new NavigationRequest("Assignments")));

    /// <summary>Opens the retelling practice with the tutor.</summary>
    [RelayCommand]
    private void OpenRecitationHub() =>
        WeakReferenceMessenger.Default.Send(new PageNavigationRequestedMessage(new NavigationRequest("OralPractice")));

    /// <summary>A graded piece's score: 100 less its wrong characters per 100 characters.</summary>
    private double? Score(CompositionAttempt attempt) =>
        attempt.HasFeedback && attempt.UnitCount is int units && units > 0
            ? Math.Max(0, 100 - (_liveFindings.Count(f => f.AttemptId == attempt.Id && f.Category == CompositionFindingCategory.WrongCharacter) * 100.0 / units))
            : null;

    /// <summary>
    /// Ungraded attempts drop out. The result is null when none remain, which ScoreLabel turns into
    /// a dash.
    /// </summary>
    private double? AverageScore(IEnumerable<CompositionAttempt> attempts)
    {
        var scores = attempts.Select(Score).OfType<double>().ToList();
        return scores.Count > 0 ? scores.Average() : null;
    }

    /// <summary>
    /// Rounds to a whole number, e.g. 87.4 becomes "87".
    /// </summary>
    private static string ScoreLabel(double? score) => score is { } s ? $"{s:0}" : "—";

    /// <summary>
    /// Signed whole-number difference, e.g. 82 against 75 gives "+7" and 70 against 75 gives "-5";
    /// a dash if either score is missing.
    /// </summary>
    private static string ChangeLabel(double? now, double? before) => now is { } n && before is { } b ? $"{n - b:+0;-0;0}" : "—";

    /// <summary>
    /// The hero and the two cards: the latest period's score against the one before, the graded
    /// pieces, and the retelling visits with the share of their areas at or above the reader's rung.
    /// </summary>
    private async Task RebuildOverviewAsync(Guid userId, CancellationToken ct)
    {
        // Graded pieces oldest first, so the last two give the latest score and the one before it.
        var graded = _all.Where(a => Score(a).HasValue).OrderBy(a => a.StartedAt).ToList();
        var latest = graded.Count > 0 ? Score(graded[^1]) : null;
        var before = graded.Count > 1 ? Score(graded[^2]) : null;
        var assigned = new AssignedOverview(
            AttemptCountLabel: $"{_all.Count}",
            AverageGradedScore: ScoreLabel(AverageScore(graded)),
            TrendLabel: ChangeLabel(latest, before));

        // The retelling scores keep the order the repository returns the sessions in. The trend
        // label compares the first scored session with the second.
        IReadOnlyList<OralSession> sessions = _orals is null ? [] : await _orals.GetRecentAsync(userId, ct: ct);
        var sessionScores = new List<double>();
        foreach (var session in sessions)
        {
            // One feedback request per session, awaited in turn.
            var (items, _) = await _orals!.GetFeedbackAsync(session.Id, ct);
            // Items marked NotApplicable are ignored. The score is the share of the remaining
            // items not below the rung, e.g. 3 of 4 gives 75. A session with no rated items counts
            // in TotalSessions but not in GradedSessions.
            var rated = items.Where(i => i.Band != AlmeBex.Core.Oral.OralBand.NotApplicable).ToList();
            if (rated.Count > 0)
                sessionScores.Add(100.0 * rated.Count(i => i.Band != AlmeBex.Core.Oral.OralBand.BelowRung) / rated.Count);
        }
        var recitation = new RecitationOverview(
            TotalSessions: $"{sessions.Count}",
            GradedSessions: $"{sessionScores.Count}",
            AverageScore: ScoreLabel(sessionScores.Count > 0 ? sessionScores.Average() : null),
            TrendLabel: ChangeLabel(sessionScores.Count > 0 ? sessionScores[0] : null, sessionScores.Count > 1 ? sessionScores[1] : null),
            ActionLabel: "复述");

        // The greeting varies only on whether any attempt exists; the hero uses the same latest
        // and previous writing scores as the writing card.
        Overview = new PortfolioOverview(
            DailyGreetingLine: _all.Count == 0 ? "今天写下第一篇吧。" : $"已经写了 {_all.Count} 篇，继续加油！",
            LatestImprovementIndex: ScoreLabel(latest),
            ScoreChangeLabel: ChangeLabel(latest, before),
            assigned,
            recitation);
        // IsAssignCommandAvailable is computed from the current role and has no change
        // notification of its own, so it is raised here after each load.
        OnPropertyChanged(nameof(IsAssignCommandAvailable));
    }

    public sealed record PortfolioOverview(
        string DailyGreetingLine,
        string LatestImprovementIndex,
        string ScoreChangeLabel,
        AssignedOverview Assigned,
        RecitationOverview Recitation)
    {
        /// <summary>
        /// Placeholder shown before the first load, with dashes and zero counts in the same shape a
        /// real overview has.
        /// </summary>
        public static PortfolioOverview Empty { get; } = new(string.Empty, "—", "—",
            new AssignedOverview("0", "—", "—"), new RecitationOverview("0", "0", "—", "—", "复述"));
    }

    /// <summary>The writing card: pieces, their average score and its latest change.</summary>
    public sealed record AssignedOverview(string AttemptCountLabel, string AverageGradedScore, string TrendLabel);

    /// <summary>The retelling card: visits, graded visits, their average score and its latest change, the action's name.</summary>
    public sealed record RecitationOverview(string TotalSessions, string GradedSessions, string AverageScore, string TrendLabel, string ActionLabel);

    /// <summary>
    /// The period label and that period's average writing score as text.
    /// </summary>
    public sealed record TimelinePeriod(string PeriodLabel, string AssignedAverageLabel);

    public sealed record RecurringRow(string Label, int Count)
    {
        /// <summary>
        /// Wording comes from CloudCopy using the category label and its count.
        /// </summary>
        public string Text => CloudCopy.WhenRecurringError(Label, Count);
    }

    /// <summary>
    /// Height is in pixels, computed in RebuildTrend; Value is the formatted percentage or a dash.
    /// </summary>
    public sealed record TrendBar(string Label, double Height, string Value, bool HasData);

    /// <summary>Fired when a tap commits to a piece.</summary>
    public event Action<Guid>? PieceOpened;

    [RelayCommand]
    private void Open(PieceRow? row)
    {
        // A null row, such as a tap with nothing selected, raises no event.
        if (row is null)
        {
            return;
        }

        PieceOpened?.Invoke(row.Attempt.Id);
    }

    /// <summary>One piece, projected for display.</summary>
    public sealed partial record PieceRow([property: Uno.Extensions.Equality.Key] CompositionAttempt Attempt)
    {
        /// <summary>
        /// Falls back to a placeholder title when the prompt title is missing.
        /// </summary>
        public string Title => CompositionReview.PieceTitleOrPlaceholder(Attempt.PromptTitle);

        public string When => CloudCopy.WhenLogged(Attempt.StartedAt);

        /// <summary>Whether the written form has been confirmed.</summary>
        public bool IsConfirmed => Attempt.IsTranscriptConfirmed;

        /// <summary>
        /// The length class from CompositionLength, formatted with group separators and no decimals
        /// in the current culture.
        /// </summary>
        public string Length => string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            "{0:n0}",
            CompositionLength.Classify(Attempt));

        public int PageCount => CompositionLength.Pages(Attempt);
    }
}
