namespace AlmeBex.Core.Ai;

/// <summary>
/// The thresholds the cost cap works to.
/// </summary>
public static class AiSpendCapRules
{
    /// <summary>
    /// How far back an engine being unavailable still explains a fallback.
    /// </summary>
    public static readonly TimeSpan AssumedWindow = TimeSpan.FromSeconds(120);

    /// <summary>
    /// The limit on notices to one person: at most one per this much.
    /// </summary>
    public static readonly TimeSpan AnnounceInterval = TimeSpan.FromHours(1);
}
