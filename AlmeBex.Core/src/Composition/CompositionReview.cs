using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.Composition;

/// <summary>How a piece is named and measured in the writer's portfolio.</summary>
public static class CompositionReview
{
    public static string PieceTitleOrPlaceholder(string? title) =>
        string.IsNullOrWhiteSpace(title) ? "Untitled piece" : title.Trim();
}

/// <summary>A week of the writer's history.</summary>
public sealed record CompositionWeekBucket(DateTime WeekStart);

/// <summary>One bucket's share of pieces that reached a confirmed transcript; no value for a bucket without pieces.</summary>
public sealed record CompositionTrendValue(DateTime Start, bool HasData, double? Value);

public static class CompositionTrend
{
    /// <summary>Monday-started weeks from the earliest piece's week to this week; just this week with no pieces.</summary>
    public static IReadOnlyList<CompositionWeekBucket> WeekBuckets(IEnumerable<CompositionAttempt> attempts)
    {
        var thisWeek = WeekStart(DateTime.UtcNow);
        var first = attempts.Select(a => WeekStart(a.StartedAt.UtcDateTime)).DefaultIfEmpty(thisWeek).Min();
        var weeks = new List<CompositionWeekBucket>();
        for (var w = first; w <= thisWeek; w = w.AddDays(7)) weeks.Add(new CompositionWeekBucket(w));
        return weeks;
    }

    /// <summary>A value for every start given; each bucket runs to the next week, or month when <paramref name="byMonth"/>.</summary>
    public static IReadOnlyList<CompositionTrendValue> Trend(IEnumerable<CompositionAttempt> attempts, IEnumerable<DateTime> starts, bool byMonth) =>
        starts.Select(start =>
        {
            var end = byMonth ? start.AddMonths(1) : start.AddDays(7);
            var inBucket = attempts.Where(a => a.StartedAt.UtcDateTime >= start && a.StartedAt.UtcDateTime < end).ToList();
            return inBucket.Count == 0
                ? new CompositionTrendValue(start, false, null)
                : new CompositionTrendValue(start, true, (double)inBucket.Count(a => a.IsTranscriptConfirmed) / inBucket.Count);
        }).ToList();

    private static DateTime WeekStart(DateTime utc)
    {
        var day = DateTime.SpecifyKind(utc.Date, DateTimeKind.Utc);
        return day.AddDays(-(((int)day.DayOfWeek + 6) % 7));
    }
}

/// <summary>The writer's own error profile across confirmed pieces.</summary>
public static class CompositionErrorProfile
{
    /// <summary>Pieces held to their ruled lines against pieces held to accuracy alone; false with no pieces.</summary>
    public static bool TryRuleVsAccuracy(IEnumerable<bool> heldToRule, out (int Rule, int Accuracy) ruledVsAccuracy)
    {
        var decided = heldToRule.ToList();
        ruledVsAccuracy = (decided.Count(r => r), decided.Count(r => !r));
        return decided.Count > 0;
    }
}

/// <summary>What a piece's handwriting is held to: the ruled lines it was written on, or accuracy alone.</summary>
public static class CompositionHandwriting
{
    /// <summary>Only a handwriting board sees where the strokes sit on the lines, so without one a piece is held to accuracy alone.</summary>
    public static bool Decide(bool handwritingBoard, int? ruledLines) => handwritingBoard && ruledLines > 0;
}
