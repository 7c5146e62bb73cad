/*
 * Builds a chart page by collecting ids, a chart definition and page layers through a fluent
 * builder, then recording them once into an SKPicture in the composition's constructor. The
 * builder starts from an empty definition and empty layers, so Build works with no With calls, and
 * the page size comes from the layers' canvas. Record clears the canvas to the background, fills
 * in series colours, line widths and markers, draws the plot, and then draws the optional rim and
 * frame over it. Draw replays the recording, and Dispose frees it.
 */
using SkiaSharp;
using Velbelor.Charting.Skia;

namespace Velbelor.Charting.Composition;

/// <summary>Joins a <see cref="PlotDefinition"/> and its <see cref="PlotLayers"/> into a drawable <see cref="PlotComposition"/>.</summary>
public sealed class PlotCompositionBuilder
{
    private string? _packageId;
    private string? _chartDefinitionId;
    private PlotDefinition _definition = new();
    /// <summary>
    /// The default layers have an empty canvas and plot area, so a composition built without
    /// WithLayers records a zero-size page.
    /// </summary>
    private PlotLayers _layers = new PlotLayerBuilder().Build();

    public PlotCompositionBuilder WithPackageId(string? packageId) => Set(() => _packageId = packageId);

    public PlotCompositionBuilder WithChartDefinitionId(string? chartDefinitionId) => Set(() => _chartDefinitionId = chartDefinitionId);

    public PlotCompositionBuilder WithDefinition(PlotDefinition definition) => Set(() => _definition = definition);

    public PlotCompositionBuilder WithLayers(PlotLayers layers) => Set(() => _layers = layers);

    /// <summary>
    /// Each Build records a new picture from the current state, so two calls give two compositions
    /// that each need disposing.
    /// </summary>
    public PlotComposition Build() => new(_packageId, _chartDefinitionId, _definition, _layers);

    private PlotCompositionBuilder Set(Action set)
    {
        set();
        return this;
    }
}

/// <summary>A composed chart page, recorded once when built. Disposing it releases the recording.</summary>
public sealed class PlotComposition : IDisposable
{
    private readonly SKPicture _picture;

    internal PlotComposition(string? packageId, string? chartDefinitionId, PlotDefinition definition, PlotLayers layers)
    {
        PackageId = packageId;
        ChartDefinitionId = chartDefinitionId;
        Width = layers.Canvas.Width;
        Height = layers.Canvas.Height;
        MaxDensity = definition.MaxDensity;
        using var recorder = new SKPictureRecorder();
        // The recording's bounds are the layer canvas, so Draw paints in canvas units from the
        // origin.
        Record(recorder.BeginRecording(new SKRect(0, 0, Width, Height)), definition, layers);
        _picture = recorder.EndRecording();
    }

    public string? PackageId { get; }

    public string? ChartDefinitionId { get; }

    public float Width { get; }

    public float Height { get; }

    /// <summary>The highest density the page should be rasterized at.</summary>
    public double MaxDensity { get; }

    /// <summary>Draws the page in canvas units.</summary>
    public void Draw(SKCanvas canvas) => canvas.DrawPicture(_picture);

    public void Dispose() => _picture.Dispose();

    /// <summary>Background, plot, plot rim and frame.</summary>
    private static void Record(SKCanvas canvas, PlotDefinition definition, PlotLayers layers)
    {
        var theme = PlotTheme.Resolve(definition.Theme);
        // An Ink override replaces the theme's ink and background together. Without one, the
        // resolved theme's pair is used, and a missing theme resolves to light.
        var (ink, background) = definition.Ink ?? (theme.Ink, theme.Background);
        canvas.Clear(SkiaPlotRenderer.Sk(background));
        var stroke = layers.LineStrokeWidth;
        var colored = 0;
        // The colored counter advances only for series without a colour, and it relies on Select
        // running once and in order inside ToList. With SeriesColors [red, blue] and series A (own
        // green), B and C, B gets red and C gets blue; a fourth uncoloured series gets null. A
        // layer stroke width overrides each series' own thickness. A plain line series with at
        // most EmphasizedPointCount points gains markers, so with the default count of 0 only an
        // empty series changes.
        var series = definition.Series.Select(s => s with
        {
            Color = s.Color ?? (colored < definition.SeriesColors.Count ? definition.SeriesColors[colored++] : null),
            LineThickness = stroke ?? s.LineThickness,
            Style = s.Style == SeriesStyle.Line && s.Points.Count <= layers.EmphasizedPointCount ? SeriesStyle.LineWithMarkers : s.Style,
        }).ToList();
        // The spec has no title, and the legend shows only when there is more than one series.
        var spec = new PlotSpec("", definition.XAxis, definition.YAxis, series, ShowLegend: series.Count > 1);
        // The render size truncates the float canvas to whole pixels, so a canvas 300.7 wide
        // renders 300 wide.
        var options = new PlotRenderOptions((int)layers.Canvas.Width, (int)layers.Canvas.Height, background) { Ink = ink };
        var fonts = definition.FontNames is { } names
            ? new PlotFonts(Face(names.Ticks), Face(names.Titles), Face(names.Labels))
            : null;
        SkiaPlotRenderer.Draw(canvas, spec, layers.PlotArea, options, fonts);

        // One paint serves both the rim and the frame. Its width is 1 unless the layers set a
        // stroke width.
        using var paint = new SKPaint
        {
            Color = SkiaPlotRenderer.Sk(layers.RimColor ?? ink.Axis),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = stroke ?? 1,
        };
        if (layers.PlotRim)
        {
            canvas.DrawRect(layers.PlotArea, paint);
        }

        if (layers.Frame is { } frame)
        {
            // The frame reuses the rim's paint and width and changes only its ink and
            // anti-aliasing, which happens after the rim is already drawn.
            paint.Color = SkiaPlotRenderer.Sk(layers.FrameColor ?? ink.Axis);
            paint.IsAntialias = !layers.SharpFrame;
            canvas.DrawRect(frame, paint);
        }
    }

    /// <summary>
    /// Falls back to the default typeface when the family lookup returns null.
    /// </summary>
    private static SKTypeface Face(string name) => SKTypeface.FromFamilyName(name) ?? SKTypeface.Default;
}
