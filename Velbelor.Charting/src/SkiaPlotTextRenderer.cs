using SkiaSharp;

namespace Velbelor.Charting;

/// <summary>
/// SkiaSharp implementation of <see cref="IPlotTextRenderer"/>: each call draws one run of text
/// on its own, so text drawing has no cross-run state.
/// </summary>
public sealed class SkiaPlotTextRenderer : IPlotTextRenderer
{
    /// <summary>Singleton — the renderer is stateless.</summary>
    public static SkiaPlotTextRenderer Instance { get; } = new();

    /// <summary>
    /// Private so that Instance is the only instance; callers share it.
    /// </summary>
    private SkiaPlotTextRenderer()
    {
    }

    /// <summary>
    /// With left alignment, x is the text's left edge and y its baseline.
    /// </summary>
    public void Draw(
        SKCanvas canvas,
        string text,
        float x,
        float y,
        SKFont font,
        SKPaint paint) =>
        canvas.DrawText(text, x, y, SKTextAlign.Left, font, paint);
}
