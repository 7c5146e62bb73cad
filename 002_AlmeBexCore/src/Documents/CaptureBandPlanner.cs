namespace AlmeBex.Core.Documents;

/// <summary>
/// Splits a parent tile into horizontal bands no taller than a cap, for the
/// workbench's large-capture tile refinement. Pure geometry: the path-and-crop
/// capture stays the consumer of the bands the workbench actually offers.
/// </summary>
public static class CaptureBandPlanner
{
    /// <summary>
    /// Never split below this: a band shorter than a model point is page
    /// content.
    /// </summary>
    public const double MinBandUnits = 1;

    /// <summary>
    /// One geometry node and the workbench element behind it; Element rides
    /// along untouched, so the plan is testable without the UI element model.
    /// </summary>
    public sealed record Node(
        double OffsetX, double OffsetY, double Width, double Height, object Element);

    /// <summary>
    /// Depth-first, top-down. A node already within the cap appends as-is,
    /// keeping its element; otherwise it splits at Height / ceiling(Height /
    /// cap), the pieces tiling its rect exactly with the bottom edge pinned to
    /// OffsetY + Height.
    /// </summary>
    public static IReadOnlyList<Node> Refine(
        Node tile, double maxBandHeightUnits, Func<Node, IReadOnlyList<Node>> childrenOf)
    {
        var bands = new List<Node>();
        Emit(tile, maxBandHeightUnits, childrenOf, bands);
        return bands;
    }

    private static void Emit(Node node, double maxBandHeightUnits,
        Func<Node, IReadOnlyList<Node>> childrenOf, List<Node> bands)
    {
        // One unit of slack keeps slightly oversized nodes whole instead of cutting off a sliver.
        // With a cap of 100, a height of 101 stays whole, and 102 splits into two pieces of 51.
        if (node.Height <= maxBandHeightUnits + MinBandUnits)
        {
            bands.Add(node);
            return;
        }

        // The cap must be positive for the piece count to be finite.
        var pieces = (int)Math.Ceiling(node.Height / maxBandHeightUnits);
        var unit = node.Height / pieces;
        for (var i = 0; i < pieces; i++)
        {
            var top = i * unit;
            // The last piece ends exactly at Height, so rounding in the multiplied tops leaves no
            // gap at the bottom.
            var bottom = i == pieces - 1 ? node.Height : (i + 1) * unit;
            var child = childrenOf(new(OffsetX: node.OffsetX, OffsetY: node.OffsetY + top,
                Width: node.Width, Height: bottom - top, Element: node.Element));
            // Each node childrenOf returns is refined again in order. An empty result drops that
            // piece.
            foreach (var band in child) Emit(band, maxBandHeightUnits, childrenOf, bands);
        }
    }
}
