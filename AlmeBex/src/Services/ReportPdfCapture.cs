/*
 * Walks the children of one visual-tree element and appends capture nodes to a list for the band
 * planner, in child order. Each visible child, apart from the named command, reference, gutter and
 * band-capture elements, can get a node when it passes the capture checks. When the planner says
 * the child must be traversed, it gets a further node. That node records whether the child can be
 * split, whether it is too tall, whether it is taken whole, and, only when it is kept unsplit, its
 * keep-or-cut data.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using AlmeBex.Core.Documents;

namespace AlmeBex.Services;

internal static partial class ReportPdfCapture
{
	/// <summary>The longest edge, in pixels, a single captured band may have before it
	/// counts as oversized.</summary>
	private const double MaxBandEdgePixels = 4000;

	/// <summary>Adds the capture nodes for the visible children of
	/// <paramref name="parent"/>, in document order.</summary>
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	private static void CollectCapturable(DependencyObject parent, FrameworkElement captureRoot, List<CaptureBandPlanner.Node> into) {
		var children = parent.YieldChildren().ToList();
		for (var i = 0; i < children.Count; i++) {
			// A child is skipped together with its subtree when it is not a FrameworkElement, is
			// not Visible, or has one of the excluded names.
			if (children[i] is not FrameworkElement fe
				|| fe.Visibility != Visibility.Visible
				|| fe.Name is "reportCommands" or "reportReferences" or "storyGutter" or CaptureBandRaster.BandCaptureControlName)
				continue;
			var capturable = fe.XamlRoot is not null
				&& ElementCapture.Capturable(fe)
				&& CaptureBandRaster.TransformCoversNeighbour(fe, captureRoot);
			if (capturable) {
				into.Add(new(fe, Kep.IsWorkPackage(fe), Kep.IsSatzgPanel(fe), Kep.Label(fe), Kep.Preview(fe), Kep.ContainsOrphan(fe), Kep.OrphanRole(fe), Kep.OrphanHeading(fe), Kep.IsTopicBoundary(fe), Kep.TopicBoundaryLabel(fe), Kep.TopicBoundaryPreview(fe), Kep.Placements(fe)));
			}
			if (!CaptureBandPlanner.MustTraverse(fe, capturable))
				continue;
			// The comparison is strict, so a post-capture height of 4500 counts as oversized and
			// exactly 4000 does not.
			var oversized = PostCaptureHeight(fe) > MaxBandEdgePixels;
			// The half-pixel slack means rendered 299.4 against natural 300 counts as truncated,
			// since 299.9 < 300, while rendered 299.6 does not.
			var truncated = capturable && fe.Visibility == Visibility.Visible && fe.Opacity > 0
				&& CaptureBandRaster.TransformCoversNeighbour(fe, captureRoot)
				&& Native.RenderedWidth(fe) + 0.5 < Native.NaturalWidth(fe);
			var text = fe is Microsoft.UI.Xaml.Controls.RichTextBlock or Microsoft.UI.Xaml.Controls.TextBlock { IsTextSelectionEnabled: true };
			// Panels, borders and list boxes can always be split; rich text and selectable text
			// blocks can be split only when they are oversized.
			var partitionable = (fe is Microsoft.UI.Xaml.Controls.Panel or Microsoft.UI.Xaml.Controls.Border
				or Microsoft.UI.Xaml.Controls.ListBox) || (text && oversized);
			// An element is captured as a single image only if it passes the capturable checks and
			// is neither partitionable, oversized nor truncated.
			var captured = fe.XamlRoot is not null
				&& ElementCapture.Capturable(fe)
				&& !partitionable
				&& !oversized
				&& !truncated
				&& CaptureBandRaster.TransformCoversNeighbour(fe, captureRoot);
			// The planner's keep-or-cut questions ride on the node whenever it cannot split.
			var preferUnsplit = !partitionable && (captured || oversized);
			// Set only for an element that is too tall but can still be split.
			var atomOwns = partitionable && oversized;
			// The keep-or-cut fields are filled only when preferUnsplit holds; otherwise they are
			// false, null or an empty placement array.
			into.Add(new(fe, preferUnsplit && Kep.IsWorkPackage(fe),
				preferUnsplit && Kep.IsSatzgPanel(fe),
				preferUnsplit ? Kep.Label(fe) : null, preferUnsplit ? Kep.Preview(fe) : null,
				preferUnsplit && Kep.ContainsOrphan(fe), preferUnsplit ? Kep.OrphanRole(fe) : null, preferUnsplit ? Kep.OrphanHeading(fe) : null,
				preferUnsplit && Kep.IsTopicBoundary(fe), preferUnsplit ? Kep.TopicBoundaryLabel(fe) : null, preferUnsplit ? Kep.TopicBoundaryPreview(fe) : null,
				preferUnsplit ? Kep.Placements(fe) : System.Array.Empty<HeadingPlacement>(), preferUnsplit, atomOwns, captureRoot));
		}
	}
}
