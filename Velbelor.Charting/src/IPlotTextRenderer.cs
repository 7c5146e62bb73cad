using SkiaSharp;

namespace Velbelor.Charting;

/// <summary>Draws one run of plot text, left-aligned at its baseline.</summary>
public interface IPlotTextRenderer
{
    void Draw(SKCanvas canvas, string text, float x, float y, SKFont font, SKPaint paint);
}

/// <summary>Draws a named marker symbol centred on a point.</summary>
public interface IPlotSymbolRenderer
{
    void Draw(SKCanvas canvas, string symbol, float x, float y, float size, SKPaint paint);
}

/// <summary>Draws a series line of a named line type through points.</summary>
public interface IPlotLineRenderer
{
    void Draw(SKCanvas canvas, string lineType, IReadOnlyList<SKPoint> points, SKPaint paint);
}
