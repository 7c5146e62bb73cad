/*
 * Declares seven void callback types, each taking one instance of a single element type, from
 * Image and TextBlock up to the Page; warnings are suppressed throughout.
 */
#pragma warning disable

namespace AlmeBex
{
	internal static class FirstRunPage_f4ca863e2b0769eb6dd3077baff2949bXamlApplyExtensions
	{
		public delegate void XamlApplyHandler0(global::Microsoft.UI.Xaml.Controls.Image instance);

		public delegate void XamlApplyHandler1(global::Microsoft.UI.Xaml.Controls.TextBlock instance);

		public delegate void XamlApplyHandler2(global::Microsoft.UI.Xaml.Controls.StackPanel instance);

		public delegate void XamlApplyHandler3(global::Microsoft.UI.Xaml.Controls.Button instance);

		public delegate void XamlApplyHandler4(global::Microsoft.UI.Xaml.Controls.Grid instance);

		public delegate void XamlApplyHandler5(global::Microsoft.UI.Xaml.Controls.ScrollViewer instance);

		/// <summary>
		/// Page derives from UserControl, so a method accepting UserControl or Control also
		/// converts to this signature.
		/// </summary>
		public delegate void XamlApplyHandler6(global::Microsoft.UI.Xaml.Controls.Page instance);
	}
}
