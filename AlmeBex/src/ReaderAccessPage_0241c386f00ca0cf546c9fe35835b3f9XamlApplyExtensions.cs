/*
 * Declares fourteen void callback types, each taking one element instance, among them text, input,
 * error, list, grid and page types; warnings are suppressed throughout.
 */
#pragma warning disable

namespace AlmeBex
{
	internal static class ReaderAccessPage_0241c386f00ca0cf546c9fe35835b3f9XamlApplyExtensions
	{
		public delegate void XamlApplyHandler0(global::Microsoft.UI.Xaml.Controls.TextBlock instance);

		public delegate void XamlApplyHandler1(global::AlmeBex.Controls.LazyProgressRing instance);

		/// <summary>
		/// ErrorBanner comes from AlmeBex.Controls, so this signature must change if that type is
		/// renamed or moved.
		/// </summary>
		public delegate void XamlApplyHandler2(global::AlmeBex.Controls.ErrorBanner instance);

		public delegate void XamlApplyHandler3(global::Microsoft.UI.Xaml.Controls.TextBox instance);

		public delegate void XamlApplyHandler4(global::Microsoft.UI.Xaml.Controls.Button instance);

		public delegate void XamlApplyHandler5(global::AlmeBex.Controls.SafeStackPanel instance);

		public delegate void XamlApplyHandler6(global::Microsoft.UI.Xaml.Controls.ColumnDefinition instance);

		public delegate void XamlApplyHandler7(global::Microsoft.UI.Xaml.Controls.Grid instance);

		public delegate void XamlApplyHandler8(global::Microsoft.UI.Xaml.Controls.ItemsControl instance);

		public delegate void XamlApplyHandler9(global::Microsoft.UI.Xaml.Controls.StackPanel instance);

		public delegate void XamlApplyHandler10(global::Microsoft.UI.Xaml.Controls.ScrollViewer instance);

		/// <summary>
		/// SafeGrid and Grid get separate delegate types, and two distinct delegate types never
		/// convert into each other, even with matching shapes.
		/// </summary>
		public delegate void XamlApplyHandler11(global::AlmeBex.Controls.SafeGrid instance);

		public delegate void XamlApplyHandler12(global::Microsoft.UI.Xaml.Controls.Page instance);

		public delegate void XamlApplyHandler13(global::AlmeBex.Controls.WrapPanel instance);
	}
}
