namespace AlmeBex.Core.Time;

/// <summary>
/// One timezone offered by the picker.
/// <para>ZoneId is the OS Id; Label a human name; Offset the zone's UTC offset.</para>
/// </summary>
public sealed record TimezoneChoice(string ZoneId, string Label, TimeSpan Offset);
