namespace AlmeBex.Core.Services;

/// <summary>Where a page stands for review.</summary>
public enum ReviewStatus
{
    New,
    Scheduled,
    Due,
    Overdue,
}

/// <summary>A page's practice marks: what has been heard of it, its badge and its review status.</summary>
public sealed class PageTrail
{
    public bool HeardTranscriptMilestone { get; init; }
    public bool HeardWholePage { get; init; }
    public int EnglishGatesCompleted { get; init; }
    public int EnglishGateCount { get; init; }
    public bool TryWholePageBadgeComplete { get; init; }
    public ReviewStatus ReviewStatus { get; init; }
}

public static class CoverageBadgeToolbox
{
    /// <summary>English echo passes a page needs for its badge; none is required.</summary>
    public const int RequiredEnglishEchoGateCount = 0;
}
