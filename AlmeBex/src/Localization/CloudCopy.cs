/*
 * Fixed English wording for the composition portfolio: empty-state lines, piece counts, a
 * ruled-versus-accuracy split and dates as day and short month.
 */
namespace AlmeBex;

/// <summary>The composition portfolio's wording.</summary>
internal static class CloudCopy
{
    public const string CompositionSummaryEmpty = "No pieces yet.";
    public const string CompositionRuleVsAccuracyNone = "No pieces written on a printed sheet yet.";

    /// <summary>
    /// Only 1 is singular; 0 reads "0 pieces".
    /// </summary>
    public static string CompositionSummary(int count) => count == 1 ? "1 piece" : $"{count} pieces";

    public static string CompositionRuleVsAccuracy((int Rule, int Accuracy) split) => $"{split.Rule} held to their ruled lines, {split.Accuracy} to accuracy alone";

    public static string WhenWeek(DateTime weekStart) => $"{weekStart:d MMM}";

    public static string WhenRecurringError(string label, int count) => $"{label} — {count} times";

    /// <summary>
    /// Shown in the device's local time zone first.
    /// </summary>
    public static string WhenLogged(DateTimeOffset at) => at.ToLocalTime().ToString("d MMM yyyy");
}
