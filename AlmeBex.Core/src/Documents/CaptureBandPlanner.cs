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
        double OffsetX, double OffsetY, double Width, double Height, object Element)
    {
        /// <summary>
        /// A node for an element with the planner's keep-or-cut answers about it and no rect yet:
        /// the geometry stays zero until the capture measures the element.
        /// </summary>
        public Node(object element, bool isWorkPackage, bool isSatzgPanel, string? label, string? preview,
            bool containsOrphan, string? orphanRole, string? orphanHeading, bool isTopicBoundary,
            string? topicBoundaryLabel, string? topicBoundaryPreview, IReadOnlyList<HeadingPlacement> placements,
            bool preferUnsplit = false, bool atomOwns = false, object? captureRoot = null)
            : this(0, 0, 0, 0, element)
        {
            IsWorkPackage = isWorkPackage;
            IsSatzgPanel = isSatzgPanel;
            Label = label;
            Preview = preview;
            ContainsOrphan = containsOrphan;
            OrphanRole = orphanRole;
            OrphanHeading = orphanHeading;
            IsTopicBoundary = isTopicBoundary;
            TopicBoundaryLabel = topicBoundaryLabel;
            TopicBoundaryPreview = topicBoundaryPreview;
            Placements = placements;
            PreferUnsplit = preferUnsplit;
            AtomOwns = atomOwns;
            CaptureRoot = captureRoot;
        }

        /// <summary>The element is one unit of work to keep whole.</summary>
        public bool IsWorkPackage { get; init; }

        /// <summary>The element is a sentence-parts panel, one line that is never cut.</summary>
        public bool IsSatzgPanel { get; init; }

        public string? Label { get; init; }

        /// <summary>The start of the element's text, to tell nodes apart.</summary>
        public string? Preview { get; init; }

        /// <summary>The element ends with a heading that nothing follows inside it.</summary>
        public bool ContainsOrphan { get; init; }

        public string? OrphanRole { get; init; }

        public string? OrphanHeading { get; init; }

        /// <summary>The element opens with a heading: a new topic starts here.</summary>
        public bool IsTopicBoundary { get; init; }

        public string? TopicBoundaryLabel { get; init; }

        public string? TopicBoundaryPreview { get; init; }

        /// <summary>The headings inside the element, top-down.</summary>
        public IReadOnlyList<HeadingPlacement> Placements { get; init; } = [];

        /// <summary>The element is best captured whole rather than split.</summary>
        public bool PreferUnsplit { get; init; }

        /// <summary>The element can be split and is too tall for one band, so it owns its pieces.</summary>
        public bool AtomOwns { get; init; }

        /// <summary>The element the capture is taken from; offsets are relative to it.</summary>
        public object? CaptureRoot { get; init; }
    }

    /// <summary>
    /// Whether the planner descends into an element: only an element that can be captured has
    /// pixels a band could hold, so only then are its cut options looked at.
    /// </summary>
    public static bool MustTraverse(object element, bool capturable) => capturable;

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
