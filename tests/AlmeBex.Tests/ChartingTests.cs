/*
 * Renders a line plot and a pie chart with the Skia renderer into RGBA bitmaps, then counts the
 * pixels that exactly match each series' colour. This checks that the line was drawn and that pie
 * slices take area in proportion to their values.
 */
using Velbelor.Charting;
using Velbelor.Charting.Skia;
using Xunit;

namespace AlmeBex.Tests;

public class ChartingTests
{
    [Fact]
    public void RendererDrawsALineSeriesAndPieSlicesSizedByValue()
    {
        // The line series joins three points with a stroke 4 pixels thick on a 400×300 canvas.
        var renderer = SkiaPlotRenderer.ForCurrentPlatform();
        var options = new PlotRenderOptions(400, 300, new PlotColor(255, 255, 255, 255));
        var line = new PlotColor(255, 200, 30, 120);
        var plot = renderer.Render(
            new PlotSpec("Speed", new PlotAxis("Day"), new PlotAxis("Chars/min"),
                [new PlotSeries("Original", [new(1, 10), new(2, 30), new(3, 20)], SeriesStyle.Line, line, LineThickness: 4)]),
            options);
        var (big, small) = (new PlotColor(255, 10, 150, 60), new PlotColor(255, 30, 60, 220));
        var pie = renderer.Render(
            new PieSpec("Sources", [new("A", 3, big), new("B", 1, small), new("C", -1)], Labels: PieLabelMode.None),
            options);

        Assert.True(Count(plot, line) > 50);
        // Slice A has value 3 and slice B has value 1, so their areas should stand about 3 to 1.
        // Edge pixels blend with the background and fail the exact match, so the ratio is checked
        // within 2.7 to 3.3 rather than exactly. Slice C is given a negative value and no colour.
        var ratio = (double)Count(pie, big) / Count(pie, small);
        Assert.InRange(ratio, 2.7, 3.3);
    }

    /// <summary>
    /// Walks every pixel as four consecutive bytes in R, G, B, A order and counts only exact
    /// matches on all four channels.
    /// </summary>
    private static int Count(RgbaBitmap bitmap, PlotColor color)
        => Enumerable.Range(0, bitmap.Width * bitmap.Height).Count(i =>
            bitmap.Pixels[4 * i] == color.R && bitmap.Pixels[4 * i + 1] == color.G
            && bitmap.Pixels[4 * i + 2] == color.B && bitmap.Pixels[4 * i + 3] == color.A);
}
