namespace AlmeBex.Core.Analytics;

/// <summary>Reading-streak rules.</summary>
public static class StreakService
{
    /// <summary>Weeks in a row with reading that earn the weekly-streak badge.</summary>
    public const int WeeklyThreshold = 4;
}
