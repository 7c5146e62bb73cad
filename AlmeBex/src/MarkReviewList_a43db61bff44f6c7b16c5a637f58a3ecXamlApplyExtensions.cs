/*
 * Declares ten void callback types, each taking one instance of a text, input, list, panel or grid
 * element, or of the UserControl itself; warnings are suppressed.
 */
#pragma warning disable

namespace AlmeBex
{
	internal static class MarkReviewList_a43db61bff44f6c7b16c5a637f58a3ecXamlApplyExtensions
	{
		public delegate void XamlApplyHandler0(global::Microsoft.UI.Xaml.Controls.TextBlock instance);

		public delegate void XamlApplyHandler1(global::Microsoft.UI.Xaml.Controls.Button instance);

		/// <summary>
		/// ErrorBanner is from AlmeBex.Controls.
		/// </summary>
		public delegate void XamlApplyHandler2(global::AlmeBex.Controls.ErrorBanner instance);

		public delegate void XamlApplyHandler3(global::Microsoft.UI.Xaml.Controls.TextBox instance);

		public delegate void XamlApplyHandler4(global::Microsoft.UI.Xaml.Controls.ItemsControl instance);

		public delegate void XamlApplyHandler5(global::AlmeBex.Controls.SafeStackPanel instance);

		/// <summary>
		/// Page also derives from UserControl, so a Page instance can be passed to this delegate as
		/// well.
		/// </summary>
		public delegate void XamlApplyHandler6(global::Microsoft.UI.Xaml.Controls.UserControl instance);

		public delegate void XamlApplyHandler7(global::Microsoft.UI.Xaml.Controls.ColumnDefinition instance);

		public delegate void XamlApplyHandler8(global::Microsoft.UI.Xaml.Controls.StackPanel instance);

		public delegate void XamlApplyHandler9(global::Microsoft.UI.Xaml.Controls.Grid instance);
	}
}
