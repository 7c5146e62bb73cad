namespace AlmeBex.Core.Layout;

/// <summary>Layout measures of the book's trend charts, in CSS pixels.</summary>
public static class BookSettings
{
    /// <summary>The chart column's width: charts are composed this wide on every platform.</summary>
    public const double ChartCanvasWidth = 720;

    /// <summary>The chart strip's height: 0.56 of its width.</summary>
    public const double ChartCanvasHeight = ChartCanvasWidth * 0.56;

    /// <summary>The width of a trend line at density 1.</summary>
    public const double TrendLineStrokeCssPx = 1.5;

    /// <summary>The reading-speed ticks, in characters per minute.</summary>
    public static readonly IReadOnlyList<double> TrendYAxisTickPoints = [0, 50, 100, 150, 200, 250, 300];

    /// <summary>The reading-speed axis title.</summary>
    public const string TrendYAxisSpanCharacters = "Characters per minute";
}
