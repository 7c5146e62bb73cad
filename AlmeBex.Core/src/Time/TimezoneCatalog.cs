namespace AlmeBex.Core.Time;

/// <summary>
/// The time zones offered to a person.
/// </summary>
public static class TimezoneCatalog
{
    /// <summary>This machine's time zones, ordered by offset then name.</summary>
    public static IReadOnlyList<TimezoneChoice> Load() =>
        TimeZoneInfo.GetSystemTimeZones()
            .OrderBy(z => z.BaseUtcOffset).ThenBy(z => z.DisplayName)
            .Select(z => new TimezoneChoice(z.Id, z.DisplayName, z.BaseUtcOffset))
            .ToList();
}
