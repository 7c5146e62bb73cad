/*
 * Finds the visible report elements that can carry photo bands, and can hide elements for a while
 * by zeroing their opacity. Collect recurses depth-first. It adds a candidate with empty lists for
 * each visible, non-transparent element named like the report, then keeps descending. BlankScope
 * saves each element's opacity, sets it to zero, and restores the saved values once on dispose.
 */
using Microsoft.UI.Xaml;
using AlmeBex.Core.Documents;

namespace AlmeBex.Services;

internal static partial class ReportPhotoBands
{
	/// <summary>
	/// This empty result has a null Hidden.
	/// </summary>
	public static readonly Result None = new([], null!);
	private static readonly System.Net.Http.HttpClient Http = new();

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	private static void Collect(DependencyObject node, List<Candidate> into) {
		foreach (var child in node.YieldChildren()) {
			if (child is FrameworkElement fe && fe.Name == PdfBuilder.Report.Name
					&& fe.Visibility == Visibility.Visible && fe.Opacity > 0)
				into.Add(new(fe, [], [], [], [], [], [], []));
			Collect(child, into);
		}
	}

	static ReportPhotoBands() {
		Http.DefaultRequestHeaders.UserAgent.Add(new("Mozilla", "5.0"));
		Http.Timeout = TimeSpan.FromSeconds(15);
	}

	public sealed record Result(IReadOnlyList<PdfBodyBand> Bands, IDisposable Hidden);

	private readonly record struct PhotoSource(PdfImage Image, AlmeBex.Core.Imaging.ExifOrigin Origin, double UprightWidth, double UprightHeight);

	private sealed class BlankScope : System.IDisposable {
		private readonly List<(FrameworkElement Element, double Opacity)> _blanked = new();
		private bool _restored;

		public BlankScope(System.Collections.Generic.IReadOnlyList<FrameworkElement> elements) {
			foreach (var element in elements) {
				_blanked.Add((element, element.Opacity));
				element.Opacity = 0;
			}
		}

		public void Dispose() {
			// Repeated Dispose calls do nothing, so the saved opacities are written back only
			// once.
			if (_restored) return;
			foreach (var (element, opacity) in _blanked)
				element.Opacity = opacity;
			_restored = true;
		}
	}
}
