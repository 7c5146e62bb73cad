using Microsoft.UI.Xaml;

namespace AlmeBex.Services;

internal static partial class ReportPdfCapture
{
	/// <summary>The element's height in pixels once captured: its layout height at the
	/// window's rasterization scale.</summary>
	private static double PostCaptureHeight(FrameworkElement element) =>
		element.ActualHeight * (element.XamlRoot?.RasterizationScale ?? 1);
}
