using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Composition;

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

    private readonly List<CompositionAttempt> _all = new();

    public CompositionPortfolioViewModel(
        ICompositionRepository compositions,
        IAuthService auth,
        ILogger<CompositionPortfolioViewModel> logger)
    {
        _compositions = compositions;
        _auth = auth;
        _logger = logger;
    }

    // ---- Pieces: every graded attempt, dated, its length named.

    public ObservableCollection<PieceRow> Pieces { get; } = new();

    public ObservableCollection<TrendBar> Trend { get; } = new();

    public ObservableCollection<RecurringRow> Recurring { get; } = new();

    [ObservableProperty] private bool _isBusy;

    [ObservableProperty] private bool _hasError;

    [ObservableProperty] private string? _errorMessage;

    [ObservableProperty] private bool _byMonth;

    [ObservableProperty] private string _summaryLabel = string.Empty;

    [ObservableProperty] private bool _hasNothingYet;

    [ObservableProperty] private string _errorRateLabel = string.Empty;

    [ObservableProperty] private bool _showsNoErrorRate;

    [ObservableProperty] private bool _hasRecurring;

    private const double MaxBarPx = 120;

    /// <summary>
    /// Switching buckets rebuilds from the attempts already held, with no new fetch.
    /// </summary>
    partial void OnByMonthChanged(bool value) => RebuildTrend();

    /// <summary>Week buckets ride the learner's computed week start; month buckets the
    /// first of the month. Empty buckets are kept so the bars show the shape, not a gap.</summary>
    private void RebuildTrend()
    {
        Trend.Clear();

        IEnumerable<(DateTime Start, string Label)> buckets;
        if (ByMonth)
        {
            var from = _all.Count == 0
                ? DateTime.UtcNow
                : _all.Min(a => a.StartedAt).UtcDateTime;
            // Truncating to the first of the month at midnight UTC makes every AddMonths step land
            // on a month start, so an earliest attempt on the 17th opens the range on the 1st of
            // that month.
            from = new DateTime(from.Year, from.Month, 1, 0, 0, 0, DateTimeKind.Utc);

            var months = new List<(DateTime, string)>();
            // The current month is always included; with no attempts the chart shows just that one
            // month.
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
            buckets = CompositionTrend.WeekBuckets(_all)
                .Select(b => (b.WeekStart, CloudCopy.WhenWeek(b.WeekStart)));
        }

        var buckets_ = CompositionTrend.Trend(_all, buckets.Select(b => b.Start), ByMonth);

        // The scale comes only from buckets with data, and DefaultIfEmpty keeps Max from throwing
        // when none have any.
        var max = buckets_
            .Where(p => p.HasData)
            .Select(p => p.Value ?? 0)
            .DefaultIfEmpty(0)
            .Max();

        foreach (var (start, label) in buckets)
        {
            // Relies on Trend returning a point for every start passed in; First throws if one is
            // missing.
            var point = buckets_.First(p => p.Start == start);
            // Bars scale against the best bucket: a value of 0.5 with a max of 0.8 gives 0.5 * 120
            // / 0.8 = 75 px. Data bars never drop below 6 px, so they stay taller than the 4 px
            // no-data bars.
            var height = point.HasData
                ? max <= 0
                    ? 6
                    : Math.Max(6, (int)Math.Round((point.Value ?? 0) * MaxBarPx / max))
                : 4;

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

        // Only confirmed pieces count, with the wrong characters the checker found in them.
        if (CompositionErrorProfile.TryErrorRate(_all.Where(a => a.IsTranscriptConfirmed), _liveFindings, out var errorRate))
        {
            ErrorRateLabel = CloudCopy.CompositionErrorRate(errorRate);
            ShowsNoErrorRate = false;
        }
        else
        {
            ErrorRateLabel = CloudCopy.CompositionErrorRateNone;
            ShowsNoErrorRate = true;
        }
    }

    private IReadOnlyList<CompositionFinding> _liveFindings = [];

    /// <summary>Loads the writer's pieces and the findings still standing on them.</summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        if (_auth.CurrentUserId is not { } userId) return;
        IsBusy = true;
        HasError = false;
        try
        {
            var attempts = await _compositions.GetForUserAsync(userId, ct: ct);
            _liveFindings = await _compositions.GetLiveFindingsForUserAsync(userId, ct);
            _all.Clear();
            _all.AddRange(attempts);
            Pieces.Clear();
            foreach (var attempt in _all.OrderByDescending(a => a.StartedAt)) Pieces.Add(new PieceRow(attempt));
            Recurring.Clear();
            foreach (var group in _liveFindings.GroupBy(f => f.Category).Where(g => g.Count() > 1).OrderByDescending(g => g.Count()))
                Recurring.Add(new RecurringRow(LearningCriterionCatalog.LabelForName(group.Key.ToString()), group.Count()));
            HasRecurring = Recurring.Count > 0;
            RebuildTrend();
            RebuildSummary();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Could not load the composition portfolio");
            HasError = true;
            ErrorMessage = "Could not load your pieces.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>The portfolio's wording.</summary>
    private static class CloudCopy
    {
        public const string CompositionSummaryEmpty = "No pieces yet.";
        public const string CompositionErrorRateNone = "Not enough confirmed writing yet to show a rate.";

        public static string CompositionSummary(int count) => count == 1 ? "1 piece" : $"{count} pieces";

        public static string CompositionErrorRate(double perHundred) => $"{perHundred:0.#} wrong characters in every 100";

        public static string WhenWeek(DateTime weekStart) => $"{weekStart:d MMM}";

        public static string WhenRecurringError(string label, int count) => $"{label} — {count} times";

        public static string WhenLogged(DateTimeOffset at) => at.ToLocalTime().ToString("d MMM yyyy");
    }

    public sealed record RecurringRow(string Label, int Count)
    {
        public string Text => CloudCopy.WhenRecurringError(Label, Count);
    }

    public sealed record TrendBar(string Label, double Height, string Value, bool HasData);

    /// <summary>Fired when a tap commits to a piece.</summary>
    public event Action<Guid>? PieceOpened;

    [RelayCommand]
    private void Open(PieceRow? row)
    {
        // A null parameter raises no open request.
        if (row is null)
        {
            return;
        }

        PieceOpened?.Invoke(row.Attempt.Id);
    }

    /// <summary>One piece, projected for display.</summary>
    public sealed partial record PieceRow([property: Uno.Extensions.Equality.Key] CompositionAttempt Attempt)
    {
        public string Title => CompositionReview.PieceTitleOrPlaceholder(Attempt.PromptTitle);

        public string When => CloudCopy.WhenLogged(Attempt.StartedAt);

        /// <summary>Whether the written form has been confirmed.</summary>
        public bool IsConfirmed => Attempt.IsTranscriptConfirmed;

        public string Length => string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            "{0:n0}",
            CompositionLength.Classify(Attempt));

        public int PageCount => CompositionLength.Pages(Attempt);
    }
}
