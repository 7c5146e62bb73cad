using SkiaSharp;

namespace Velbelor.Charting.Skia;

/// <summary>
/// Geometry of a framed chart strip: a canvas <see cref="StripAspect"/> times as high as it is
/// wide, with its frame stroke kept fully inside the canvas.
/// </summary>
public static class ChartSurface
{
    /// <summary>The frame stroke's width at density 1.</summary>
    public const float FrameStrokeCssPx = 1f;

    /// <summary>Height over width of a chart strip.</summary>
    public const float StripAspect = 0.56f;

    /// <summary>How far in the frame's centre line sits: half its stroke, so no part is clipped.</summary>
    public static float FrameStrokePlace(double density) => (float)(density * FrameStrokeCssPx / 2);

    /// <summary>The frame of a <paramref name="width"/> by <paramref name="height"/> canvas, inset by <paramref name="place"/>.</summary>
    public static SKRect FrameRectInStripP(float place, float width, float height)
        => new(place, place, width - place, height - place);

    /// <summary>The plot area of a strip <paramref name="width"/> wide, inset by <paramref name="place"/>.</summary>
    public static SKRect PlotAreaRectInStrip(float place, float width)
        => new(place, place, width - place, width * StripAspect - place);
}
