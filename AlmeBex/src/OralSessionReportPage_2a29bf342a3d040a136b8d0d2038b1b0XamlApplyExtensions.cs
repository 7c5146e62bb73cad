/*
 * Declares sixteen void callback types, each receiving one element instance, from grid
 * descriptors, text and images to selection boxes and icons. Warnings are suppressed to the end of
 * the file.
 */
#pragma warning disable

namespace AlmeBex
{
	internal static class OralSessionReportPage_2a29bf342a3d040a136b8d0d2038b1b0XamlApplyExtensions
	{
		public delegate void XamlApplyHandler0(global::Microsoft.UI.Xaml.Controls.RowDefinition instance);

		public delegate void XamlApplyHandler1(global::Microsoft.UI.Xaml.Controls.ColumnDefinition instance);

		public delegate void XamlApplyHandler2(global::Microsoft.UI.Xaml.Controls.TextBlock instance);

		public delegate void XamlApplyHandler3(global::Microsoft.UI.Xaml.Controls.StackPanel instance);

		public delegate void XamlApplyHandler4(global::Microsoft.UI.Xaml.Controls.Button instance);

		public delegate void XamlApplyHandler5(global::Microsoft.UI.Xaml.Controls.Grid instance);

		public delegate void XamlApplyHandler6(global::AlmeBex.Controls.LazyProgressRing instance);

		public delegate void XamlApplyHandler7(global::Microsoft.UI.Xaml.Controls.InfoBar instance);

		/// <summary>
		/// Image derives from FrameworkElement and not from Control, so methods typed for Control
		/// do not convert to it.
		/// </summary>
		public delegate void XamlApplyHandler8(global::Microsoft.UI.Xaml.Controls.Image instance);

		public delegate void XamlApplyHandler9(global::Microsoft.UI.Xaml.Controls.ItemsControl instance);

		public delegate void XamlApplyHandler10(global::AlmeBex.Controls.CopyTextButton instance);

		public delegate void XamlApplyHandler11(global::Microsoft.UI.Xaml.Controls.ScrollViewer instance);

		public delegate void XamlApplyHandler12(global::Microsoft.UI.Xaml.Controls.Page instance);

		/// <summary>
		/// ComboBox derives from Selector and ItemsControl, so a method taking ItemsControl
		/// converts both to this delegate and to the ItemsControl signature above.
		/// </summary>
		public delegate void XamlApplyHandler13(global::Microsoft.UI.Xaml.Controls.ComboBox instance);

		/// <summary>
		/// Border, like Image, is a FrameworkElement but not a Control.
		/// </summary>
		public delegate void XamlApplyHandler14(global::Microsoft.UI.Xaml.Controls.Border instance);

		public delegate void XamlApplyHandler15(global::Microsoft.UI.Xaml.Controls.SymbolIcon instance);
	}
}
