using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;
using AlmeBex.Core.Documents;
using AlmeBex.Core.Imaging;

namespace AlmeBex.Services;

internal static partial class ReportPhotoBands
{
	/// <summary>
	/// A named photo element and what is gathered for it. The per-image lists hold one entry
	/// for each image inside the element, in the same order.
	/// </summary>
	/// <param name="Images">The image controls inside the element.</param>
	/// <param name="Uris">Each image's address, fetched again at full size.</param>
	/// <param name="Sources">Each image's photo, decoded.</param>
	/// <param name="Frames">Where each image sits in the capture root, in effective pixels.</param>
	/// <param name="Crops">The part of each photo the image shows.</param>
	/// <param name="Bands">The PDF bands made for the element.</param>
	/// <param name="Blank">The elements hidden from the page capture while the bands stand in for them.</param>
	private sealed record Candidate(
		FrameworkElement Element,
		List<Image> Images,
		List<Uri> Uris,
		List<PhotoSource> Sources,
		List<Rect> Frames,
		List<CropRect> Crops,
		List<PdfBodyBand> Bands,
		List<FrameworkElement> Blank);
}
