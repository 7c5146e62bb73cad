using System.Collections.Generic;

namespace AlmeBex.Core.Appearance;

/// <summary>
/// Reading history's own chart inks, resolved for the current reading background.
/// </summary>
public sealed record ChartInk(
    string Background, string Text, string MutedText, string Axis, string Grid)
{
    /// <summary>The inks on the light (paper) background.</summary>
    public static ChartInk Day { get; } = new("#FFFFFF", "#1A1A18", "#6B6B66", "#8A8A84", "#E6E6E1");

    /// <summary>The inks on the night (dark) background.</summary>
    public static ChartInk Night { get; } = new("#1E1F22", "#E8E6E3", "#A0A09A", "#B5B2AC", "#3A3B3F");

    /// <summary>The inks on the true-black (OLED) background, set against another chart.</summary>
    public static ChartInk OledComparison { get; } = new("#000000", "#F2F0EC", "#A8A29A", "#C8C5BF", "#2A2A2A");

    /// <summary>The day inks with a darker, blue-grey muted ink and a darker axis.</summary>
    public static ChartInk Day42 { get; } = new("#FFFFFF", "#1A1A18", "#4A5A6B", "#6B6B6B", "#E6E6E1");
}

/// <summary>The pairing of charts drawn side by side for comparison.</summary>
public static class CompartaPairing
{
    /// <summary>Names the comparison whose charts pair the day and night inks.</summary>
    public const string ComparisonIdentifier = "comparta";
}

/// <summary>
/// The ids of the reading schemes that set the reading background.
/// </summary>
public static class ReadingSchemes
{
    /// <summary>
    /// These are const, so their values are compiled into the assemblies that use them; changing
    /// one needs those rebuilt.
    /// </summary>
    public const string Paper = "paper";
    public const string Water = "water";
    public const string Dusk = "dusk";
    public const string Night = "night";
    public const string Bubblegum = "bubblegum";
    public const string Mint = "mint";
    public const string Sea = "sea";
    public const string Galaxy = "galaxy";
    public const string Grey = "grey";

    /// <summary>
    /// Holds all nine ids above, in declared order.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
        [Paper, Water, Dusk, Night, Bubblegum, Mint, Sea, Galaxy, Grey];
}
