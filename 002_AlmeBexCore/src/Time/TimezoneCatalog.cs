namespace AlmeBex.Core.Time;

/// <summary>
/// The time zones offered to a person.
/// </summary>
public static class TimezoneCatalog
{
}
