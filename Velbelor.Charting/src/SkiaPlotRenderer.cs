/*
 * Renders plots and pie charts with SkiaSharp, either into a new RGBA bitmap through the
 * IPlotRenderer methods or onto a caller's canvas through the internal Draw overloads. Each draw
 * builds a short-lived renderer instance that holds the canvas, options, fonts and density. For a
 * plot it lays out the header, derives the axis ranges from all series and reference lines, and
 * reserves margins for tick labels and titles. It then paints grid, axes, clipped series,
 * reference lines and legend, in that order. Pies keep only positive finite slices and place their
 * legend before the circle is sized.
 */
using System.Globalization;
using SkiaSharp;

namespace Velbelor.Charting.Skia;

/// <summary>The faces of a plot's tick labels, titles, and legend and axis labels.</summary>
internal sealed record PlotFonts(SKTypeface Ticks, SKTypeface Titles, SKTypeface Labels)
{
    /// <summary>
    /// Every role falls back to SKTypeface.Default; the renderer uses this set when Draw is given
    /// no fonts.
    /// </summary>
    public static PlotFonts Default { get; } = new(SKTypeface.Default, SKTypeface.Default, SKTypeface.Default);
}

/// <summary>
/// Draws a <see cref="PlotSpec"/> (grid, axes with ticks, series, reference lines, legend) or a
/// <see cref="PieSpec"/> onto a SkiaSharp canvas. Sizes are in pixels at 96 DPI, times the density.
/// </summary>
public sealed class SkiaPlotRenderer : IPlotRenderer
{
    /// <summary>
    /// Made with the empty constructor, so its canvas, options and density stay unset; it only
    /// serves the public Render methods, which never read those fields and build a fresh renderer
    /// for each draw.
    /// </summary>
    private static readonly SkiaPlotRenderer s_instance = new();

    private readonly SKCanvas _canvas;
    private readonly PlotRenderOptions _options;
    private readonly PlotFonts _fonts;
    /// <summary>
    /// Every pixel size in drawing (fonts, margins, strokes, dashes, markers) is multiplied by
    /// this, e.g. an 11-unit tick label becomes 22 pixels at density 2.
    /// </summary>
    private readonly float _d;

    /// <summary>
    /// Leaves every field at its default, so no drawing method may run on an instance made this
    /// way.
    /// </summary>
    private SkiaPlotRenderer()
    {
    }

    private SkiaPlotRenderer(SKCanvas canvas, PlotRenderOptions options, PlotFonts? fonts)
    {
        _canvas = canvas;
        _options = options;
        // Fonts fall back to PlotFonts.Default when the caller passes none.
        _fonts = fonts ?? PlotFonts.Default;
        _d = (float)options.Density;
    }

    /// <summary>SkiaSharp draws on every platform this library targets, so this is the Skia renderer.</summary>
    public static IPlotRenderer ForCurrentPlatform() => s_instance;

    public RgbaBitmap Render(PlotSpec spec, PlotRenderOptions? options = null)
        => Raster(options, (canvas, o) => Draw(canvas, spec, new SKRect(0, 0, o.Width, o.Height), o));

    public RgbaBitmap Render(PieSpec spec, PlotRenderOptions? options = null)
        => Raster(options, (canvas, o) => Draw(canvas, spec, new SKRect(0, 0, o.Width, o.Height), o));

    /// <summary>
    /// Allocates a bitmap of the options' pixel size (the defaults when options is null), clears it
    /// to the background or to transparent, and lets the callback draw over the whole bitmap.
    /// </summary>
    private static RgbaBitmap Raster(PlotRenderOptions? options, Action<SKCanvas, PlotRenderOptions> draw)
    {
        var o = options ?? PlotRenderOptions.Default;
        using var bitmap = new SKBitmap(new SKImageInfo(o.Width, o.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(o.Background is { } background ? Sk(background) : SKColors.Transparent);
            draw(canvas, o);
        }

        // The using block has disposed the canvas before the pixels are read; they are stored
        // premultiplied, so they are converted before being wrapped.
        return new RgbaBitmap(o.Width, o.Height, RgbaBitmap.UnpremultiplyRgba(bitmap.Bytes));
    }

    /// <summary>
    /// Draws into the given bounds of an existing canvas, so a plot can share a page with other
    /// content; density comes from the options, not from the canvas.
    /// </summary>
    internal static void Draw(SKCanvas canvas, PlotSpec spec, SKRect bounds, PlotRenderOptions options, PlotFonts? fonts = null)
        => new SkiaPlotRenderer(canvas, options, fonts).DrawPlot(spec, bounds);

    internal static void Draw(SKCanvas canvas, PieSpec spec, SKRect bounds, PlotRenderOptions options, PlotFonts? fonts = null)
        => new SkiaPlotRenderer(canvas, options, fonts).DrawPie(spec, bounds);

    private PlotInk Ink => _options.Ink;

    private void DrawPlot(PlotSpec spec, SKRect bounds)
    {
        // The space left below the title and subtitle is shared by axes, labels and plot.
        var area = Header(spec.Title, spec.Subtitle, bounds);
        var xData = new List<double>();
        var yData = new List<double>();
        foreach (var s in spec.Series)
        {
            foreach (var p in s.Points)
            {
                xData.Add(p.X);
                yData.Add(p.Y);
                // Bars widen the range on their category axis by half the bar width on each side
                // and add the baseline on the value axis; e.g. a vertical bar at x 3 with width
                // 0.8 and baseline 0 adds 2.6 and 3.4 to x and 0 to y, so the whole bar and its
                // foot stay in view.
                if (s.Style == SeriesStyle.Bars)
                {
                    var vertical = s.BarOrientation == BarOrientation.Vertical;
                    var category = vertical ? p.X : p.Y;
                    (vertical ? xData : yData).AddRange([category - s.BarWidth / 2, category + s.BarWidth / 2]);
                    (vertical ? yData : xData).Add(s.BarBaseline);
                }
            }
        }

        // A reference line counts only on the axis it crosses: a horizontal line (Y set) widens
        // only the y range.
        foreach (var r in spec.ReferenceLines ?? [])
        {
            if (r.X is { } x) xData.Add(x);
            if (r.Y is { } y) yData.Add(y);
        }

        float tickSize = 11 * _d, titleSize = 12 * _d, tick = 4 * _d;
        // The y ticks are found against the range 0 to 1, before the plot's pixel height is known,
        // only to measure their labels; the widest one sets the left margin, and DefaultIfEmpty
        // makes that 0 when there are no ticks.
        var yLabelWidth = AxisMap.For(spec.YAxis, yData, 0, 1).Ticks
            .Select(v => Measure(Format(spec.YAxis, v), tickSize, _fonts.Ticks)).DefaultIfEmpty().Max();
        // The left margin holds the widest y label, a tick, a gap of one tick and, for a y title,
        // 1.5 title sizes; the bottom margin holds a tick, 1.5 tick-label sizes and, for an x
        // title, 1.5 title sizes. At density 1 with a 30-pixel label and a y title, the plot
        // starts 30 + 8 + 18 = 56 pixels right of the area.
        var plot = new SKRect(
            area.Left + yLabelWidth + 2 * tick + (spec.YAxis.Title.Length > 0 ? titleSize * 1.5f : 0),
            area.Top + 8 * _d,
            area.Right - 12 * _d,
            area.Bottom - tick - tickSize * 1.5f - (spec.XAxis.Title.Length > 0 ? titleSize * 1.5f : 0));
        var xMap = AxisMap.For(spec.XAxis, xData, plot.Left, plot.Right);
        // Maps from the bottom edge to the top edge, so larger values are drawn higher on Skia's
        // downward y axis.
        var yMap = AxisMap.For(spec.YAxis, yData, plot.Bottom, plot.Top);

        // Grid lines go first so axes, series and labels paint over them; minor ticks share the
        // major ticks' paint.
        if (spec.ShowGrid)
        {
            var grid = spec.GridStyle ?? PlotGridStyle.Default;
            using var paint = Stroke(grid.Color, grid.Width, grid.Dash);
            foreach (var x in xMap.Ticks.Concat(xMap.MinorTicks()))
            {
                _canvas.DrawLine(xMap.Map(x), plot.Top, xMap.Map(x), plot.Bottom, paint);
            }

            foreach (var y in yMap.Ticks.Concat(yMap.MinorTicks()))
            {
                _canvas.DrawLine(plot.Left, yMap.Map(y), plot.Right, yMap.Map(y), paint);
            }
        }

        // Tick marks point outward from the plot: down from the x axis and left from the y axis.
        using (var axis = Stroke(Ink.Axis, 1))
        {
            _canvas.DrawLine(plot.Left, plot.Bottom, plot.Right, plot.Bottom, axis);
            _canvas.DrawLine(plot.Left, plot.Top, plot.Left, plot.Bottom, axis);
            foreach (var x in xMap.Ticks)
            {
                _canvas.DrawLine(xMap.Map(x), plot.Bottom, xMap.Map(x), plot.Bottom + tick, axis);
                Text(Format(spec.XAxis, x), xMap.Map(x), plot.Bottom + tick + tickSize, tickSize, Ink.Text, _fonts.Ticks, 0.5f);
            }

            foreach (var y in yMap.Ticks)
            {
                _canvas.DrawLine(plot.Left - tick, yMap.Map(y), plot.Left, yMap.Map(y), axis);
                // Y labels are right-aligned one tick gap left of the tick mark; moving the
                // baseline down a third of the size roughly centres the digits on the tick.
                Text(Format(spec.YAxis, y), plot.Left - 2 * tick, yMap.Map(y) + tickSize / 3, tickSize, Ink.Text, _fonts.Ticks, 1);
            }
        }

        Text(spec.XAxis.Title, plot.MidX, area.Bottom - titleSize * 0.3f, titleSize, Ink.Text, _fonts.Labels, 0.5f);
        // The y title is drawn at the origin after the canvas is moved into the left margin and
        // turned -90 degrees, so it reads bottom to top; Restore undoes the transform before
        // anything else is drawn.
        _canvas.Save();
        _canvas.Translate(area.Left + titleSize, plot.MidY);
        _canvas.RotateDegrees(-90);
        Text(spec.YAxis.Title, 0, 0, titleSize, Ink.Text, _fonts.Labels, 0.5f);
        _canvas.Restore();

        // Series and reference lines are clipped to the plot so values outside the axis range
        // don't spill into the margins; the clip is removed before the legend.
        _canvas.Save();
        _canvas.ClipRect(plot);
        for (var i = 0; i < spec.Series.Count; i++)
        {
            DrawSeries(spec.Series[i], SeriesColor(spec.Series[i], i), xMap, yMap);
        }

        foreach (var r in spec.ReferenceLines ?? [])
        {
            var color = r.Color ?? Ink.MutedText;
            using var paint = Stroke(color, 1, r.Dashed ? [6, 4] : null);
            // A line with Y set is horizontal across the plot even when X is also set; otherwise
            // it is vertical at X.
            var (x0, y0, x1, y1) = r.Y is { } y
                ? (plot.Left, yMap.Map(y), plot.Right, yMap.Map(y))
                : (xMap.Map(r.X ?? double.NaN), plot.Top, xMap.Map(r.X ?? double.NaN), plot.Bottom);
            _canvas.DrawLine(x0, y0, x1, y1, paint);
            // The label is right-aligned 4 units inside the line's end: under the top of a
            // vertical line, or just above the right end of a horizontal one.
            Text(r.Label, x1 - 4 * _d, y0 + (r.Y is null ? tickSize : -4 * _d), tickSize, color, _fonts.Labels, 1);
        }

        _canvas.Restore();
        if (spec.ShowLegend)
        {
            // The legend sits inside the plot at the chosen corner, and series with empty names
            // are left out of it.
            Legend(spec.Series.Select((s, i) => (s.Name, SeriesColor(s, i), s.Style)).ToList(), plot, spec.LegendPlacement);
        }
    }

    /// <summary>
    /// Bars return early; LineWithMarkers draws its line first and its markers over it.
    /// </summary>
    private void DrawSeries(PlotSeries s, PlotColor color, AxisMap xMap, AxisMap yMap)
    {
        if (s.Style == SeriesStyle.Bars)
        {
            using var fill = new SKPaint { Color = Sk(color), IsAntialias = true };
            using var outline = s.BarOutline is { } o ? Stroke(o, s.BarOutlineThickness) : null;
            foreach (var p in s.Points)
            {
                // Vertical bars are centred on X and run from the baseline to Y; horizontal bars
                // are centred on Y and run from the baseline to X. Rect orders the corners, so
                // bars below the baseline still get a positive size.
                var (c0, c1) = (p.X - s.BarWidth / 2, p.X + s.BarWidth / 2);
                var bar = s.BarOrientation == BarOrientation.Vertical
                    ? Rect(xMap.Map(c0), yMap.Map(s.BarBaseline), xMap.Map(c1), yMap.Map(p.Y))
                    : Rect(xMap.Map(s.BarBaseline), yMap.Map(p.Y - s.BarWidth / 2), xMap.Map(p.X), yMap.Map(p.Y + s.BarWidth / 2));
                _canvas.DrawRect(bar, fill);
                if (outline is not null) _canvas.DrawRect(bar, outline);
            }

            return;
        }

        var points = s.Points.Select(p => new SKPoint(xMap.Map(p.X), yMap.Map(p.Y))).ToList();
        if (s.Style is SeriesStyle.Line or SeriesStyle.LineWithMarkers)
        {
            using var paint = Stroke(color, s.LineThickness);
            // Custom line drawing needs both a line renderer in the options and a line type on the
            // series; otherwise a plain polyline is stroked.
            if (_options.Lines is { } lines && s.LineType is { } lineType)
            {
                lines.Draw(_canvas, lineType, points, paint);
            }
            else
            {
                using var path = new SKPath();
                // A point at a non-finite position ends the current run, and the next finite one
                // starts a new run with MoveTo, so the line shows a gap; e.g. A, NaN, B, C strokes
                // only B to C, since A stands alone.
                var open = false;
                foreach (var p in points)
                {
                    var finite = float.IsFinite(p.X) && float.IsFinite(p.Y);
                    if (finite && open) path.LineTo(p);
                    else if (finite) path.MoveTo(p);
                    open = finite;
                }

                _canvas.DrawPath(path, paint);
            }
        }

        if (s.Style is SeriesStyle.Markers or SeriesStyle.LineWithMarkers)
        {
            for (var i = 0; i < points.Count; i++)
            {
                // Per-point styles are matched by index; points beyond the end of PointStyles, or
                // all points when there is none, get the type's default style.
                var style = s.PointStyles is { } styles && i < styles.Count ? styles[i] : default;
                using var paint = new SKPaint { Color = Sk(style.Color ?? color), IsAntialias = true };
                // A point at a non-finite position gets no marker but keeps its index, so later
                // points still match their own styles.
                if (float.IsFinite(points[i].X) && float.IsFinite(points[i].Y))
                {
                    Marker(points[i], s.Marker, style.Symbol ?? s.Symbol, (float)s.MarkerSize * _d, paint);
                }
            }
        }
    }

    /// <summary>
    /// When the options have a symbol renderer and a symbol is set, the renderer draws it;
    /// otherwise r is half the marker's width. Circle and square are filled directly, triangle and
    /// diamond fill a path after the switch, and any other shape is stroked as two lines.
    /// </summary>
    private void Marker(SKPoint at, MarkerShape shape, string? symbol, float r, SKPaint paint)
    {
        if (_options.Symbols is { } symbols && symbol is not null)
        {
            symbols.Draw(_canvas, symbol, at.X, at.Y, r, paint);
            return;
        }

        using var path = new SKPath();
        switch (shape)
        {
            case MarkerShape.Circle:
                _canvas.DrawCircle(at, r, paint);
                return;
            case MarkerShape.Square:
                _canvas.DrawRect(at.X - r, at.Y - r, 2 * r, 2 * r, paint);
                return;
            case MarkerShape.Triangle:
                path.AddPoly([new(at.X, at.Y - r), new(at.X + r, at.Y + r), new(at.X - r, at.Y + r)]);
                break;
            case MarkerShape.Diamond:
                path.AddPoly([new(at.X, at.Y - r), new(at.X + r, at.Y), new(at.X, at.Y + r), new(at.X - r, at.Y)]);
                break;
            default:
                // Plus arms reach r; any other shape becomes an X with 0.7 r arms, so each
                // diagonal reaches about 0.99 r from the centre, about as far as the plus.
                var arm = shape == MarkerShape.Plus ? r : r * 0.7f;
                using (var pen = new SKPaint { Color = paint.Color, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f * _d })
                {
                    if (shape == MarkerShape.Plus)
                    {
                        _canvas.DrawLine(at.X - arm, at.Y, at.X + arm, at.Y, pen);
                        _canvas.DrawLine(at.X, at.Y - arm, at.X, at.Y + arm, pen);
                    }
                    else
                    {
                        _canvas.DrawLine(at.X - arm, at.Y - arm, at.X + arm, at.Y + arm, pen);
                        _canvas.DrawLine(at.X - arm, at.Y + arm, at.X + arm, at.Y - arm, pen);
                    }
                }

                return;
        }

        _canvas.DrawPath(path, paint);
    }

    private void DrawPie(PieSpec spec, SKRect bounds)
    {
        var area = Header(spec.Title, spec.Subtitle, bounds);
        // Slices that are zero, negative or not finite are left out of drawing, colours, legend
        // and total alike.
        var pie = Drawable(spec.Slices);
        // Colours follow each slice's position among the drawn slices, so a dropped slice shifts
        // the palette for those after it.
        var colors = pie.Slices.Select((s, i) => s.Color ?? PlotColor.Palette[i % PlotColor.Palette.Count]).ToList();
        // The legend is placed first in the area's top-right corner and the pie gets the space
        // left of it, 8 units clear; when every label is empty the legend box has no width and
        // only those 8 units are lost.
        if (spec.ShowLegend && pie.Slices.Count > 0)
        {
            var legend = Legend(pie.Slices.Select((s, i) => (s.Label, colors[i], SeriesStyle.Bars)).ToList(), area, LegendPlacement.TopRight);
            area.Right = legend.Left - 8 * _d;
        }

        // The pie fits the shorter side less 4 units, e.g. a 400 by 300 area at density 1 gives
        // radius 146.
        var radius = Math.Min(area.Width, area.Height) / 2 - 4 * _d;
        var centre = new SKPoint(area.MidX, area.MidY);
        var oval = new SKRect(centre.X - radius, centre.Y - radius, centre.X + radius, centre.Y + radius);
        var total = pie.Slices.Sum(s => s.Value);
        var start = (float)spec.StartAngleDegrees;
        var labelSize = 11 * _d;
        for (var i = 0; i < pie.Slices.Count; i++)
        {
            var slice = pie.Slices[i];
            // A sweep is the slice's share of 360 degrees, so values 1 and 3 give 90 and 270;
            // angles run clockwise from the 3 o'clock direction, Skia's arc convention, starting
            // at StartAngleDegrees.
            var sweep = (float)(slice.Value / total * 360);
            using var path = new SKPath();
            // A slice holding all or nearly all the total is drawn as a whole circle instead of a
            // wedge from the centre.
            if (sweep >= 359.99f)
            {
                path.AddOval(oval);
            }
            else
            {
                path.MoveTo(centre);
                path.ArcTo(oval, start, sweep, false);
                path.Close();
            }

            using (var fill = new SKPaint { Color = Sk(colors[i]), IsAntialias = true })
            {
                _canvas.DrawPath(path, fill);
            }

            if (spec.SliceOutline is { } rim)
            {
                using var outline = Stroke(rim, spec.SliceOutlineThickness);
                _canvas.DrawPath(path, outline);
            }

            // Values use ValueFormatter or four significant digits; percents are whole numbers in
            // the current culture, so 1 out of 4 gives 25% in US English.
            var value = spec.ValueFormatter?.Invoke(slice.Value) ?? slice.Value.ToString("G4", CultureInfo.CurrentCulture);
            var percent = (slice.Value / total).ToString("P0", CultureInfo.CurrentCulture);
            var label = spec.Labels switch
            {
                PieLabelMode.Percent => percent,
                PieLabelMode.Values => value,
                PieLabelMode.Both => $"{value} ({percent})",
                _ => "",
            };
            // Labels sit at 62% of the radius along the slice's middle angle, e.g. 45 degrees for
            // a slice from 0 to 90. Any other label mode gives an empty label, which Text skips.
            var mid = (start + sweep / 2) * MathF.PI / 180;
            Text(label, centre.X + radius * 0.62f * MathF.Cos(mid), centre.Y + radius * 0.62f * MathF.Sin(mid) + labelSize / 3,
                labelSize, new PlotColor(255, 255, 255, 255), _fonts.Labels, 0.5f);
            start += sweep;
        }
    }

    /// <summary>The slices with a positive, finite value, and counts of the others.</summary>
    private static PieSlices Drawable(IReadOnlyList<PieSlice> slices) => new(
        slices.Where(s => double.IsFinite(s.Value) && s.Value > 0).ToList(),
        NonFinite: slices.Count(s => !double.IsFinite(s.Value)),
        Negative: slices.Count(s => s.Value < 0),
        Zero: slices.Count(s => s.Value == 0));

    /// <summary>Draws the title and subtitle and returns the space left under them.</summary>
    private SKRect Header(string title, string? subtitle, SKRect bounds)
    {
        // Each header line takes its font size plus 4 units below it; with both a title and a
        // subtitle at density 1, the area starts 40 units below the bounds.
        var top = bounds.Top + 4 * _d;
        if (title.Length > 0)
        {
            top += 16 * _d;
            Text(title, bounds.MidX, top, 15 * _d, Ink.Text, _fonts.Titles, 0.5f);
            top += 4 * _d;
        }

        if (!string.IsNullOrEmpty(subtitle))
        {
            top += 12 * _d;
            Text(subtitle, bounds.MidX, top, 11 * _d, Ink.MutedText, _fonts.Titles, 0.5f);
            top += 4 * _d;
        }

        return new SKRect(bounds.Left + 4 * _d, top, bounds.Right - 4 * _d, bounds.Bottom - 4 * _d);
    }

    /// <summary>Draws a boxed legend in a corner of <paramref name="inside"/> and returns its box.</summary>
    private SKRect Legend(IReadOnlyList<(string Name, PlotColor Color, SeriesStyle Style)> entries, SKRect inside, LegendPlacement placement)
    {
        // Unnamed entries are dropped, and with none left an empty box at the top-right corner is
        // returned and nothing is drawn.
        entries = entries.Where(e => e.Name.Length > 0).ToList();
        if (entries.Count == 0)
        {
            return new SKRect(inside.Right, inside.Top, inside.Right, inside.Top);
        }

        float size = 11 * _d, row = size * 1.5f, swatch = 14 * _d, pad = 6 * _d;
        // Width fits the longest name, the swatch and three pads (left, between swatch and name,
        // right); height gives each entry a row of 1.5 sizes, plus one pad.
        var width = entries.Max(e => Measure(e.Name, size, _fonts.Labels)) + swatch + 3 * pad;
        var height = entries.Count * row + pad;
        // Left placements hug the left edge and any other placement the right; top placements hug
        // the top and any other the bottom, each a pad inside.
        var left = placement is LegendPlacement.TopLeft or LegendPlacement.BottomLeft ? inside.Left + pad : inside.Right - pad - width;
        var top = placement is LegendPlacement.TopLeft or LegendPlacement.TopRight ? inside.Top + pad : inside.Bottom - pad - height;
        var box = new SKRect(left, top, left + width, top + height);
        // The box is filled only when a background is set, so with none the grid shows through the
        // legend.
        if (_options.Background is { } background)
        {
            using var fill = new SKPaint { Color = Sk(background) };
            _canvas.DrawRect(box, fill);
        }

        using (var border = Stroke(Ink.MutedText, 1))
        {
            _canvas.DrawRect(box, border);
        }

        for (var i = 0; i < entries.Count; i++)
        {
            var (name, color, style) = entries[i];
            var y = top + pad + i * row + row / 2;
            using var paint = new SKPaint { Color = Sk(color), IsAntialias = true, StrokeWidth = 2 * _d };
            // Swatches follow the series style: a filled rectangle for bars, a dot for markers and
            // a short line otherwise.
            if (style == SeriesStyle.Bars) _canvas.DrawRect(left + pad, y - size / 2, swatch, size, paint);
            else if (style == SeriesStyle.Markers) _canvas.DrawCircle(left + pad + swatch / 2, y - size / 6, 3 * _d, paint);
            else _canvas.DrawLine(left + pad, y - size / 6, left + pad + swatch, y - size / 6, paint);
            Text(name, left + 2 * pad + swatch, y + size / 3, size, Ink.Text, _fonts.Labels);
        }

        return box;
    }

    /// <summary>Draws text with its baseline at <paramref name="y"/>; <paramref name="align"/> 0 puts its
    /// left edge at <paramref name="x"/>, 0.5 its middle, 1 its right edge.</summary>
    private void Text(string text, float x, float y, float size, PlotColor color, SKTypeface face, float align = 0)
    {
        // Empty text draws nothing, so callers can pass empty titles and labels without checking.
        if (text.Length == 0)
        {
            return;
        }

        // x moves left by align times the measured width, e.g. 20 pixels for a 40-pixel label
        // centred with 0.5; drawing goes through the options' text renderer or
        // SkiaPlotTextRenderer.Instance.
        using var font = new SKFont(face, size);
        using var paint = new SKPaint { Color = Sk(color), IsAntialias = true };
        (_options.Text ?? SkiaPlotTextRenderer.Instance).Draw(_canvas, text, x - font.MeasureText(text) * align, y, font, paint);
    }

    /// <summary>
    /// Measures text before anything is drawn, for margins and legend width.
    /// </summary>
    private static float Measure(string text, float size, SKTypeface face)
    {
        using var font = new SKFont(face, size);
        return font.MeasureText(text);
    }

    /// <summary>
    /// Widths and dash lengths are given in 96-DPI units and scaled by density; a null or empty
    /// dash list gives a solid line.
    /// </summary>
    private SKPaint Stroke(PlotColor color, double width, IReadOnlyList<double>? dash = null) => new()
    {
        Color = Sk(color),
        Style = SKPaintStyle.Stroke,
        StrokeWidth = (float)width * _d,
        IsAntialias = true,
        PathEffect = dash is { Count: > 0 } ? SKPathEffect.CreateDash(dash.Select(v => (float)v * _d).ToArray(), 0) : null,
    };

    /// <summary>
    /// Without an axis formatter, ticks get four significant digits in the current culture, e.g.
    /// 0.5 stays 0.5 and 123456 becomes 1.235E+05.
    /// </summary>
    private static string Format(PlotAxis axis, double value)
        => axis.TickFormatter?.Invoke(value) ?? value.ToString("G4", CultureInfo.CurrentCulture);

    /// <summary>
    /// Series without a colour take the palette colour of their index, wrapping round when there
    /// are more series than colours.
    /// </summary>
    private static PlotColor SeriesColor(PlotSeries s, int index) => s.Color ?? PlotColor.Palette[index % PlotColor.Palette.Count];

    /// <summary>
    /// Orders the corners so the rectangle has positive width and height whichever way the mapped
    /// values run.
    /// </summary>
    private static SKRect Rect(float x0, float y0, float x1, float y1)
        => new(Math.Min(x0, x1), Math.Min(y0, y1), Math.Max(x0, x1), Math.Max(y0, y1));

    /// <summary>
    /// Copies the four channels unchanged, alpha included.
    /// </summary>
    internal static SKColor Sk(PlotColor c) => new(c.R, c.G, c.B, c.A);
}
