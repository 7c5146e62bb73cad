namespace AlmeBex.Core.Time;

/// <summary>
/// A timezone as the OS names and offsets it: its OS id, its IANA id, its base UTC offset and
/// whether it observes daylight saving time.
/// </summary>
public readonly record struct SystemZone(
    string Id,
    string IanaId,
    TimeSpan BaseUtcOffset,
    bool SupportsDaylightSavingTime);
