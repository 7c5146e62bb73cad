using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Velbelor.Charting;
using AlmeBex.Core.Appearance;
using AlmeBex.Core.Documents.Fonts;
using AlmeBex.Core.Layout;
using AlmeBex.Services.Storage;
using Velbelor.Charting.Skia;
using SkiaSharp;

namespace AlmeBex.Services;

/// <summary>
/// Renders trend charts (brief §14.3.3) from the <c>Velbelor.Charting</c> NuGet
/// package: reading-speed over time, one line per reading source (original +
/// each translation). Charting is domain-free; AlmeBex — the app that owns
/// the reading-activity domain — builds the egress-safe
/// <see cref="PlotSeries"/> from its own model and renders through a thin
/// <see cref="IPlotRenderer"/>. Two independent engines (domain: algorithmic
/// ZVG/toolkit-Cartesian via <see cref="Velbelor.Charting.Skia.SkiaPlotRenderer"/>;
/// delivery: layered definition/style composition via the SkiaSharp engine).
/// The Skia engine wraps native libSkiaSharp and is NuGet-FOSS, so it is
/// confined to desktop/export platforms (never a compiled branch) to deliver
/// a FOSS app. SkiaSharp does not cover the Uno single-implementation targets,
/// so mobile renders on the platform canvas engine (web excluded:
/// <c>TargetPlatform</c>); every failure degrades to <see langword="null"/>
/// (stats still show, just no image).
/// </summary>
public static partial class ChartComposer
{
    // Full density — charts render at the composed page so the border and
    // header (full page scale) and the hairlines (implicit widths) are one
    // scale, same as §8.20 and exactly like the working fitness-plan chart's
    // uniform 360² all-implicit-width render. The per-segment-scaled border
    // was what read as a shrunken chart in a corner of its artboard (Q27).
    private static readonly IPlotRenderer Renderer =
        SkiaPlotRenderer.ForCurrentPlatform();

    /// <summary>Chart images cap the native density (Q27): they appear a few
    /// hundred CSS px wide, where a full 3 DPR adds render cost for pixels
    /// nobody sees. SkiaSharp renders at the file's native integer CSS canvas
    /// and upholds the quality and output-extent test argument without bitmap
    /// scaling, so the cap no longer changes geometry and cannot clear past a
    /// text half; it only bounds cost.</summary>
    public const double MaxDensity = 3.0;

    // NoInlining: LibSkiaSharp.dll must not load to render-compose a PDF or
    // the label image.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static StorageFile RenderTrend(
        IReadOnlyList<PlotSeries> series, PlotTheme theme,
        string directory, string fileName,
        CultureInfo culture, double density = 2, ChartInk ink = null,
        string packageId = null, string chartDefinitionId = null,
        string comparisonIdentifier = null)
    {
        // A null from rendering means no file is written and the caller gets null.
        var ms = RenderBytes(
            series, packageId, chartDefinitionId,
            comparisonIdentifier, theme, ink, density, culture);
        if (ms is null)
        {
            return null;
        }

        using (ms)
        {
            var bytes = ms.ToArray();
            // Only the dark theme is relayered. A null ink falls back to Day.
            if (PlotTheme.Resolve(theme) is PlotTheme.Dark)
            {
                bytes = ChromeInk.Relayer(
                    bytes, (ink ?? ChartInk.Day), density);
            }

            // GetDirectoryName returns null for a root path. The directory is then not created.
            var file = StorageService.RootedPath(
                directory, fileName);
            var parent = Path.GetDirectoryName(file);
            if (parent is not null)
            {
                Directory.CreateDirectory(parent);
            }

            // Any existing file at this path is overwritten.
            File.WriteAllBytes(file, bytes);
            return new StorageFile(file);
        }
    }

    /// <summary>
    /// Returns null when the PDF is empty or the vector redraw fails. On success the caller owns
    /// and disposes the returned stream.
    /// </summary>
    private static MemoryStream RenderBytes(
        IReadOnlyList<PlotSeries> series, string packageId,
        string chartDefinitionId,
        string comparisonIdentifier, PlotTheme theme, ChartInk ink,
        double density, CultureInfo culture)
    {
        // DEVELOPMENT.md — composition is the TARGET delivery design (web
        // included now that it uses the Skia engine too), not a staged
        // subset. Platforms the Skia engine doesn't cover yet — and any
        // composition failures — fall through to the transitional canvas
        // engine so charts render everywhere today; when a platform ships on
        // the Skia engine it simply leaves the shared skip condition below and
        // keeps its Skia delivery.
        // Fixed canvas width: the engine's chart column is 720 CSS px (the
        // view's readable sizing cap below), so height = 720 x 0.56,
        // independent of platform (720x403). Mobile used to compose 320 css px wide, which
        // rendered small in the 720-wide column and printed/zoomed
        // blurry: one composition for all platforms.
        // Landscape-strip canvas: SkiaSharp renders the source PDF at this
        // integer CSS size
        // The 720-CSS-px 2.779:1 frame height 259.28 and the actual chart
        // geometry. Therefore every consumer guarantees Height >= 0.3598 *
        // 720 = OCR-A cap 20.5 px * 1.255 (Gotham) * 2.
        // The light OC2 band on this framed chart is
        // deliberate (full foundation band across the card), unlike
        // the label and the shared cards — their white themes own
        // their whole silhouette.
        var alpha = ChartForeground(theme) == SKColors.White ? 10 : 0;
        // The header alpha is 10 only when the chart foreground is white, and 0 otherwise.
        var header = ChromeInk.Hairline(ink, alpha);
        var place = ChartSurface.FrameStrokePlace(density);
        // The plot area is offset by the frame place plus the header place, while the frame uses
        // the frame place alone. The plot therefore sits below the header inside the frame.
        var placeP = place + header.Place;
        // Canvas size comes from settings and does not vary with density. Here density scales only
        // the line stroke width.
        var width = (float)BookSettings.ChartCanvasWidth;
        var height =
                (float)BookSettings.ChartCanvasHeight;
        // The emphasized point count is the longest series' point count. DefaultIfEmpty yields 0
        // for no series, so Max does not throw.
        var layers = new PlotLayerBuilder()
            .WithCanvas(width, height)
            .WithPlotArea(
                ChartSurface.PlotAreaRectInStrip(placeP, width))
            .WithFrame(
                ChartSurface.FrameRectInStripP(place, width, height), sharpRects: true)
            .WithPlotRim()
            .WithLineStrokeWidth(
                (float)(density * BookSettings.TrendLineStrokeCssPx))
            .WithEmphasizedPointCount(series.Select(current => current.Points.Count).DefaultIfEmpty().Max())
            .WithChartInk(ink)
            .WithChartInkComparison(
                string.Equals(
                    comparisonIdentifier,
                    CompartaPairing.ComparisonIdentifier,
                    StringComparison.Ordinal)
                ? (ChartInk.Day, ChartInk.Night)
                : (ChartInk.OledComparison, ChartInk.Day42));
        // One date axis plan spans the points of every series together.
        var plan = DateAxisPlan.For(
            series.SelectMany(current => current.Points), culture);
        // The comparison ink pair must match the one chosen for the layers above. Both are picked
        // by the same ordinal identifier test.
        var definition = new PlotDefinition()
            .WithData(series.ToArray())
            .WithMaxDensity(MaxDensity)
            .WithTheme(theme)
            .WithChartInk(ink)
            .WithChartInkComparison(
                string.Equals(
                    comparisonIdentifier,
                    CompartaPairing.ComparisonIdentifier,
                    StringComparison.Ordinal)
                ? (ChartInk.Day, ChartInk.Night)
                : (ChartInk.OledComparison, ChartInk.Day42))
            .WithFontNames(
                OcraCondensed,
                AlmeBexFonts.Nunito,
                AlmeBexFonts.Nunito)
            .WithXAxis(
                plan.Ticks.Select(tick => tick.Value).ToArray(),
                plan.Ticks.Select(tick => tick.Label).ToArray(),
                plan.AxisTitle)
            .WithYAxis(
                BookSettings.TrendYAxisTickPoints,
                BookSettings.TrendYAxisTickPoints.Select(
                    value => value.ToString(culture)).ToArray(),
                BookSettings.TrendYAxisSpanCharacters);
        // doc, surface and pdf are disposed when the method returns. Only ms outlives it.
        using var doc = new Velbelor.Charting.Composition.PlotCompositionBuilder()
            .WithPackageId(packageId)
            .WithChartDefinitionId(chartDefinitionId)
            .WithDefinition(definition)
            .WithLayers(layers.Build())
            .Build();
        using var surface = SkiaSurface.Create(doc, "Chart");
        using var pdf = surface.RenderSourcePDF();
        // A zero-length PDF means nothing was rendered.
        if (pdf.Length == 0)
        {
            return null;
        }

        var ms = new MemoryStream();
        if (!SkiaChartRenderer.TryRedrawVector(
            pdf.ToArray(),
            density,
            ms,
            out var renderPath))
        {
            return null;
        }

        return ms;
    }
}
