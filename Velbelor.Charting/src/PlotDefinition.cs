namespace Velbelor.Charting;

/// <summary>
/// What a composed chart shows: its series, its axes with fixed ticks and labels, its theme and
/// fonts. Built fluently and drawn by a <see cref="Composition.PlotCompositionBuilder"/> composition.
/// </summary>
public sealed class PlotDefinition
{
    internal IReadOnlyList<PlotSeries> Series { get; private set; } = [];

    internal double MaxDensity { get; private set; } = 1;

    internal PlotTheme? Theme { get; private set; }

    /// <summary>The font families of tick labels, of titles, and of legend and axis labels.</summary>
    internal (string Ticks, string Titles, string Labels)? FontNames { get; private set; }

    /// <summary>Chrome inks and background that replace the theme's own.</summary>
    internal (PlotInk Ink, PlotColor Background)? Ink { get; private set; }

    /// <summary>Colours for the series that have none of their own, in series order.</summary>
    internal IReadOnlyList<PlotColor> SeriesColors { get; private set; } = [];

    internal PlotAxis XAxis { get; private set; } = new("");

    internal PlotAxis YAxis { get; private set; } = new("");

    public PlotDefinition WithData(IReadOnlyList<PlotSeries> series) => Set(() => Series = series);

    /// <summary>The highest density the chart is rasterized at.</summary>
    public PlotDefinition WithMaxDensity(double maxDensity) => Set(() => MaxDensity = maxDensity);

    public PlotDefinition WithTheme(PlotTheme theme) => Set(() => Theme = theme);

    public PlotDefinition WithFontNames(string ticks, string titles, string labels) => Set(() => FontNames = (ticks, titles, labels));

    /// <summary>Draws the chrome in <paramref name="ink"/> on <paramref name="background"/> in place of the theme's.</summary>
    public PlotDefinition WithInk(PlotInk ink, PlotColor background) => Set(() => Ink = (ink, background));

    /// <summary>Colours the series that have no colour of their own, the first with the first colour and so on.</summary>
    public PlotDefinition WithSeriesColors(IReadOnlyList<PlotColor> colors) => Set(() => SeriesColors = colors);

    /// <summary>An x axis with exactly these ticks, each written as the label at its index.</summary>
    public PlotDefinition WithXAxis(IReadOnlyList<double> ticks, IReadOnlyList<string> labels, string title)
        => Set(() => XAxis = Axis(ticks, labels, title));

    /// <summary>A y axis with exactly these ticks, each written as the label at its index.</summary>
    public PlotDefinition WithYAxis(IReadOnlyList<double> ticks, IReadOnlyList<string> labels, string title)
        => Set(() => YAxis = Axis(ticks, labels, title));

    private static PlotAxis Axis(IReadOnlyList<double> ticks, IReadOnlyList<string> labels, string title)
        => new(title, TickFormatter: value =>
        {
            var i = ticks.ToList().IndexOf(value);
            return i >= 0 && i < labels.Count ? labels[i] : "";
        }) { TickValues = ticks };

    private PlotDefinition Set(Action set)
    {
        set();
        return this;
    }
}
