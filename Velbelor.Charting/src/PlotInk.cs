namespace Velbelor.Charting;

/// <summary>
/// Neutral chrome inks used by plot renderers. Separate from <see cref="PlotColor"/> so the data
/// series palette can become theme-aware or accent-coloured without changing the text,
/// gridline, or axis ink.
/// </summary>
public sealed record PlotInk(PlotColor Text, PlotColor MutedText, PlotColor Axis)
{
    /// <summary>Near-black text, mid-grey muted text, and slate axis-line ink — a calm,
    /// neutral default that sits alongside the data <see cref="PlotColor.Palette"/>.</summary>
    public static PlotInk Default { get; } = new(
        Text: new PlotColor(255, 0x20, 0x22, 0x23),
        MutedText: new PlotColor(255, 0x6F, 0x6F, 0x6F),
        Axis: new PlotColor(255, 0x57, 0x55, 0x51));
}
