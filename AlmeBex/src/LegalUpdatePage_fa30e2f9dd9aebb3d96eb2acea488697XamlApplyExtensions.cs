/*
 * Declares ten void callback types, each taking one image, text, panel, button or page instance,
 * with warnings suppressed.
 */
#pragma warning disable

namespace AlmeBex
{
	internal static class LegalUpdatePage_fa30e2f9dd9aebb3d96eb2acea488697XamlApplyExtensions
	{
		public delegate void XamlApplyHandler0(global::Microsoft.UI.Xaml.Controls.Image instance);

		public delegate void XamlApplyHandler1(global::Microsoft.UI.Xaml.Controls.TextBlock instance);

		public delegate void XamlApplyHandler2(global::Microsoft.UI.Xaml.Controls.StackPanel instance);

		public delegate void XamlApplyHandler3(global::Microsoft.UI.Xaml.Controls.Border instance);

		/// <summary>
		/// Button and HyperlinkButton share ButtonBase as their base, so one method taking
		/// ButtonBase can be converted to either signature.
		/// </summary>
		public delegate void XamlApplyHandler4(global::Microsoft.UI.Xaml.Controls.HyperlinkButton instance);

		public delegate void XamlApplyHandler5(global::Microsoft.UI.Xaml.Controls.Button instance);

		public delegate void XamlApplyHandler6(global::AlmeBex.Controls.LazyProgressRing instance);

		public delegate void XamlApplyHandler7(global::Microsoft.UI.Xaml.Controls.Grid instance);

		public delegate void XamlApplyHandler8(global::Microsoft.UI.Xaml.Controls.ScrollViewer instance);

		/// <summary>
		/// Page is also a UserControl and a Control, so a method taking either base type converts
		/// to this delegate.
		/// </summary>
		public delegate void XamlApplyHandler9(global::Microsoft.UI.Xaml.Controls.Page instance);
	}
}
