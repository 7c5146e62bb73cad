/*
 * Declares nine void callback types, each taking one image, text, button, presenter, panel or page
 * instance; warnings are suppressed throughout.
 */
#pragma warning disable

namespace AlmeBex
{
	internal static class NoLicensePage_30c8a5e0280962bbbb837d17977da658XamlApplyExtensions
	{
		public delegate void XamlApplyHandler0(global::Microsoft.UI.Xaml.Controls.Image instance);

		public delegate void XamlApplyHandler1(global::Microsoft.UI.Xaml.Controls.TextBlock instance);

		public delegate void XamlApplyHandler2(global::Microsoft.UI.Xaml.Controls.HyperlinkButton instance);

		public delegate void XamlApplyHandler3(global::Microsoft.UI.Xaml.Controls.Button instance);

		public delegate void XamlApplyHandler4(global::Microsoft.UI.Xaml.Controls.StackPanel instance);

		/// <summary>
		/// ContentPresenter is a FrameworkElement, not a Control, so methods typed for Control do
		/// not convert to this delegate.
		/// </summary>
		public delegate void XamlApplyHandler5(global::Microsoft.UI.Xaml.Controls.ContentPresenter instance);

		public delegate void XamlApplyHandler6(global::Microsoft.UI.Xaml.Controls.Grid instance);

		public delegate void XamlApplyHandler7(global::Microsoft.UI.Xaml.Controls.ScrollViewer instance);

		public delegate void XamlApplyHandler8(global::Microsoft.UI.Xaml.Controls.Page instance);
	}
}
