namespace AlmeBex.Core.Services;

/// <summary>Configurable thresholds for the partial-read gate — never page-size numeric literals at call sites.</summary>
public sealed record PartialPageReadOptions
{
    /// <summary>
    /// Every threshold is zero unless set in the initializer.
    /// </summary>
    public int MinUnreadTailUnits { get; init; }

    public double MinUnreadTailFraction { get; init; }

    public int MinAttemptedUnits { get; init; }

    public double MinPrefixCoverage { get; init; }
}
