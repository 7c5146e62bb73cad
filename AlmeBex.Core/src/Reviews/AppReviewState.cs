namespace AlmeBex.Core.Reviews;

/// <summary>Signals gathered for the go-to-the-store rating ask.</summary>
public sealed record AppReviewState(
    bool PlatformSupported,
    bool ViewerIsFamilyManager,
    int SuccessfulActivities,
    string? LastAskedVersion,
    DateTimeOffset? LastAskedAt)
{
    /// <summary>
    /// Starting value when nothing is known: zero activities is below MinimumSuccessfulActivities,
    /// and no earlier ask is recorded.
    /// </summary>
    public static readonly AppReviewState Unknown = new(false, false, 0, null, null);
}

/// <summary>
/// Timing for the rating ask.
/// </summary>
public static class AppReviewPolicy
{
    /// <summary>Successful saved pages required before the ask.</summary>
    public const int MinimumSuccessfulActivities = 3;

    /// <summary>Minimum quiet period between two asks.</summary>
    public static readonly TimeSpan MinimumIntervalBetweenAsks = TimeSpan.FromDays(180);
}
