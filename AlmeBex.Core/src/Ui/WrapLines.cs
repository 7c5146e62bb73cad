namespace AlmeBex.Core.Ui;

/// <summary>
/// Shared values for assembling a document's items into flexbox lines.
/// </summary>
public static class WrapLines
{
    /// <summary>
    /// How far an item may reach past a line's extent and still count as on that line.
    /// </summary>
    public const double WrapTolerance = 1;

    /// <summary>
    /// The fraction used for the extra gap after a line break.
    /// </summary>
    public const double LineBreakGapFraction = 1.0 / 4.0;
}
