namespace Velbelor.Charting;

/// <summary>A plot's light or dark look: its chrome inks and background.</summary>
public abstract record PlotTheme(PlotInk Ink, PlotColor Background)
{
    public sealed record Light() : PlotTheme(PlotInk.Default, new PlotColor(255, 255, 255, 255));

    public sealed record Dark() : PlotTheme(
        new PlotInk(
            Text: new PlotColor(255, 0xE8, 0xE6, 0xE3),
            MutedText: new PlotColor(255, 0xA0, 0xA0, 0xA0),
            Axis: new PlotColor(255, 0xB5, 0xB2, 0xAC)),
        new PlotColor(255, 0x1E, 0x1F, 0x22));

    /// <summary>The theme to draw with: a missing theme is light.</summary>
    public static PlotTheme Resolve(PlotTheme? theme) => theme ?? new Light();
}
