/*
 * Declares fourteen void callback types, each taking exactly one element instance, from text and
 * status bars to lists and the Page; warnings are suppressed throughout.
 */
#pragma warning disable

namespace AlmeBex
{
	internal static class ListeningPage_e0530cf303affa25d9d4c6241f3ba052XamlApplyExtensions
	{
		public delegate void XamlApplyHandler0(global::Microsoft.UI.Xaml.Controls.TextBlock instance);

		/// <summary>
		/// InfoBar is a Control, so a method typed for Control converts to this signature too.
		/// </summary>
		public delegate void XamlApplyHandler1(global::Microsoft.UI.Xaml.Controls.InfoBar instance);

		public delegate void XamlApplyHandler2(global::AlmeBex.Controls.LazyProgressRing instance);

		public delegate void XamlApplyHandler3(global::Microsoft.UI.Xaml.Controls.ComboBox instance);

		public delegate void XamlApplyHandler4(global::Microsoft.UI.Xaml.Controls.Button instance);

		public delegate void XamlApplyHandler5(global::Microsoft.UI.Xaml.Controls.StackPanel instance);

		public delegate void XamlApplyHandler6(global::Microsoft.UI.Xaml.Controls.SymbolIcon instance);

		public delegate void XamlApplyHandler7(global::AlmeBex.Controls.WrapPanel instance);

		public delegate void XamlApplyHandler8(global::Microsoft.UI.Xaml.Controls.ItemsControl instance);

		public delegate void XamlApplyHandler9(global::AlmeBex.Controls.CopyTextButton instance);

		public delegate void XamlApplyHandler10(global::Microsoft.UI.Xaml.Controls.ScrollViewer instance);

		public delegate void XamlApplyHandler11(global::Microsoft.UI.Xaml.Controls.Page instance);

		/// <summary>
		/// The numbers in the names are only names. ListView here and ItemsControl above are
		/// distinct delegate types, and distinct delegate types never convert into each other, even
		/// when their signatures are compatible.
		/// </summary>
		public delegate void XamlApplyHandler12(global::Microsoft.UI.Xaml.Controls.ListView instance);

		public delegate void XamlApplyHandler13(global::AlmeBex.Controls.SafeStackPanel instance);
	}
}
