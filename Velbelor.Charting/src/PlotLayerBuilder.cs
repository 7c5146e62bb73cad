using SkiaSharp;

namespace Velbelor.Charting.Skia;

/// <summary>The page layers of a composed chart: canvas size, frame, plot area and its rim, and line weight.</summary>
public sealed record PlotLayers(
    SKSize Canvas,
    SKRect PlotArea,
    SKRect? Frame,
    bool SharpFrame,
    bool PlotRim,
    float? LineStrokeWidth,
    int EmphasizedPointCount)
{
    /// <summary>The frame's ink; null draws it in the theme's axis ink.</summary>
    public PlotColor? FrameColor { get; init; }

    /// <summary>The plot rim's ink; null draws it in the theme's axis ink.</summary>
    public PlotColor? RimColor { get; init; }
}

/// <summary>Builds <see cref="PlotLayers"/>.</summary>
public sealed class PlotLayerBuilder
{
    private PlotLayers _layers = new(SKSize.Empty, SKRect.Empty, null, false, false, null, 0);

    public PlotLayerBuilder WithCanvas(float width, float height) => Set(_layers with { Canvas = new SKSize(width, height) });

    /// <summary>Where the plot, its axes and labels are drawn.</summary>
    public PlotLayerBuilder WithPlotArea(SKRect area) => Set(_layers with { PlotArea = area });

    /// <summary>A frame around the chart; <paramref name="sharpRects"/> draws it without anti-aliasing.</summary>
    public PlotLayerBuilder WithFrame(SKRect frame, bool sharpRects = false) => Set(_layers with { Frame = frame, SharpFrame = sharpRects });

    /// <summary>Outlines the plot area.</summary>
    public PlotLayerBuilder WithPlotRim() => Set(_layers with { PlotRim = true });

    /// <summary>The width in pixels of series lines, the frame and the rim.</summary>
    public PlotLayerBuilder WithLineStrokeWidth(float width) => Set(_layers with { LineStrokeWidth = width });

    /// <summary>Line series with at most this many points also mark each point.</summary>
    public PlotLayerBuilder WithEmphasizedPointCount(int count) => Set(_layers with { EmphasizedPointCount = count });

    /// <summary>Inks the frame and the plot rim.</summary>
    public PlotLayerBuilder WithChromeColors(PlotColor frame, PlotColor rim) => Set(_layers with { FrameColor = frame, RimColor = rim });

    public PlotLayers Build() => _layers;

    private PlotLayerBuilder Set(PlotLayers layers)
    {
        _layers = layers;
        return this;
    }
}
