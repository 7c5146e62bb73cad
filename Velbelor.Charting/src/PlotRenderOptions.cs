namespace Velbelor.Charting;

/// <summary>Options for the static (non-interactive) render entry points.</summary>
public sealed record PlotRenderOptions(
    int           Width      = 800,
    int           Height     = 600,
    PlotColor?    Background = null,
    double        Density    = 1.0, // device-pixel density for text rasterization; 1.0 = 96 DPI
    IPlotTextRenderer? Text  = null)
{
    /// <summary>
    /// Every member is positional or init-only, so this single shared instance cannot be changed
    /// after creation. Default returns this same object on every call, and callers make variants
    /// with a with-expression, which copies it instead of altering it.
    /// </summary>
    private static readonly PlotRenderOptions s_default = new();

    /// <summary>Defaults: 800x600, no background colour, built-in text.</summary>
    public static PlotRenderOptions Default => s_default;

    /// <summary>
    /// Optional symbol renderer. When <see langword="null"/> this library draws symbols itself;
    /// supply an implementation to delegate to another backend. See
    /// <see cref="IPlotSymbolRenderer"/>.
    /// </summary>
    public IPlotSymbolRenderer? Symbols { get; init; }

    /// <summary>
    /// Optional line/whisker renderer. When <see langword="null"/> this library draws lines itself;
    /// supply an implementation to delegate to another backend. See <see cref="IPlotLineRenderer"/>.
    /// </summary>
    public IPlotLineRenderer? Lines { get; init; }

    /// <summary>
    /// Pixel-level options applied to lines and symbols (anti-aliasing, etc).
    /// </summary>
    /// <seealso cref="PlotInk.Default"/>
    public PlotInk Ink { get; init; } = PlotInk.Default;
}
