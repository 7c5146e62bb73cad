namespace Velbelor.Charting;

/// <summary>A pie chart: wedges sized as shares, in input order from the chosen angle.</summary>
/// <param name="Title">The chart title. Must not be <see langword="null"/>.</param>
/// <param name="Slices">The slices, in the order given. Slices whose value is not positive and
/// finite are excluded from drawing.</param>
/// <param name="Subtitle">Optional smaller text under the title.</param>
/// <param name="ShowLegend">Whether to draw a legend of the slice labels.</param>
/// <param name="Labels">What is written on the slices themselves.</param>
/// <param name="StartAngleDegrees">
/// Angle of the first slice, in math convention (<c>0</c> = east, counter-clockwise <em>in display
/// coordinates</em>, i.e. clockwise on screen). <c>-90</c> (the default) starts at twelve o'clock and runs
/// clockwise.
/// </param>
/// <param name="SliceOutline">
/// The colour of the thin rim between slices, or <see langword="null"/> for no rim.
/// </param>
/// <param name="SliceOutlineThickness">The <see cref="SliceOutline"/> width. Ignored when no
/// rim is drawn.</param>
/// <param name="ValueFormatter">Formats the numbers in <see cref="PieLabelMode.Values"/> and
/// <see cref="PieLabelMode.Both"/>. When <see langword="null"/> (the default) the built-in format is used.</param>
public sealed record PieSpec(
    string Title,
    IReadOnlyList<PieSlice> Slices,
    string? Subtitle = null,
    bool ShowLegend = true,
    PieLabelMode Labels = PieLabelMode.Percent,
    double StartAngleDegrees = -90,
    PlotColor? SliceOutline = null,
    double SliceOutlineThickness = 1.0,
    Func<double, string>? ValueFormatter = null);
