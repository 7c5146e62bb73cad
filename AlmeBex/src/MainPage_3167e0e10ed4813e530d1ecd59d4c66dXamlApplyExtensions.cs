/*
 * Declares five void callback types, each taking one text, panel, scroller or page instance;
 * warnings are suppressed to the end of the file.
 */
#pragma warning disable

namespace AlmeBex
{
	internal static class MainPage_3167e0e10ed4813e530d1ecd59d4c66dXamlApplyExtensions
	{
		public delegate void XamlApplyHandler0(global::Microsoft.UI.Xaml.Controls.TextBlock instance);

		public delegate void XamlApplyHandler1(global::Microsoft.UI.Xaml.Controls.StackPanel instance);

		public delegate void XamlApplyHandler2(global::Microsoft.UI.Xaml.Controls.Grid instance);

		public delegate void XamlApplyHandler3(global::Microsoft.UI.Xaml.Controls.ScrollViewer instance);

		public delegate void XamlApplyHandler4(global::Microsoft.UI.Xaml.Controls.Page instance);
	}
}
