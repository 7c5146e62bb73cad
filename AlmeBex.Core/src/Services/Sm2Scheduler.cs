namespace AlmeBex.Core.Services;

/// <summary>The SM-2 spaced-repetition intervals: 1 day, 6 days, then each interval times the ease.</summary>
public sealed class Sm2Scheduler
{
    public const double InitialEase = 2.5;
    public const double MinimumEase = 1.3;
    /// <summary>The SM-2 quality of a failed recall.</summary>
    private const int LapseQuality = 2;

    /// <summary>The ease after <paramref name="lapses"/> failed recalls, each moved by SM-2's quality formula.</summary>
    public double Ease(int lapses)
    {
        var ease = InitialEase;
        for (var i = 0; i < lapses; i++)
            ease = Math.Max(MinimumEase, ease + 0.1 - (5 - LapseQuality) * (0.08 + (5 - LapseQuality) * 0.02));
        return ease;
    }

    /// <summary>The wait before the next review after <paramref name="repetitions"/> successful ones.</summary>
    public TimeSpan Interval(int repetitions, double ease)
    {
        if (repetitions <= 0) return TimeSpan.Zero;
        double days = 1;
        for (var n = 2; n <= repetitions; n++)
            days = n == 2 ? 6 : Math.Round(days * ease);
        return TimeSpan.FromDays(days);
    }
}
