namespace AlmeBex.Core.Spelling;

/// <summary>
/// The spelling practice schedule, expressed as due dates on the user's
/// local calendar.
/// </summary>
public static class SpellingSchedule
{
}
