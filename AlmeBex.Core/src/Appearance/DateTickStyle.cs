namespace AlmeBex.Core.Appearance;

/// <summary>The unit a date axis ticks in.</summary>
public enum DateTickStyle
{
    Day,
    Month,
    Year,
}
