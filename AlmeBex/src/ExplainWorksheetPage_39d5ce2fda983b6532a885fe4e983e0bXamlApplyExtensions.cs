/*
 * Declares twenty-one void callback types, each taking exactly one instance of a single element
 * type from Microsoft.UI.Xaml or from AlmeBex.Controls. The types hold no state and need no call
 * order: a caller picks the matching signature, binds a method to it and invokes it with the
 * element. All warnings stay suppressed from here to the end of the file.
 */
#pragma warning disable

namespace AlmeBex
{
	/// <summary>
	/// Being static, the class can't be instantiated. Being internal, its nested delegates can be
	/// reached only inside this assembly, despite their public modifier.
	/// </summary>
	internal static class ExplainWorksheetPage_39d5ce2fda983b6532a885fe4e983e0bXamlApplyExtensions
	{
		public delegate void XamlApplyHandler0(global::Microsoft.UI.Xaml.Controls.TextBlock instance);

		public delegate void XamlApplyHandler1(global::Microsoft.UI.Xaml.Controls.Button instance);

		public delegate void XamlApplyHandler2(global::AlmeBex.Controls.LazyProgressRing instance);

		public delegate void XamlApplyHandler3(global::Microsoft.UI.Xaml.Controls.StackPanel instance);

		public delegate void XamlApplyHandler4(global::Microsoft.UI.Xaml.Controls.ItemsControl instance);

		public delegate void XamlApplyHandler5(global::Microsoft.UI.Xaml.Controls.ScrollViewer instance);

		/// <summary>
		/// ListView derives from ItemsControl, so a method taking ItemsControl also converts to
		/// this delegate by parameter contravariance; a method taking ListView does not convert to
		/// the ItemsControl signature.
		/// </summary>
		public delegate void XamlApplyHandler6(global::Microsoft.UI.Xaml.Controls.ListView instance);

		public delegate void XamlApplyHandler7(global::Microsoft.UI.Xaml.Controls.RowDefinition instance);

		public delegate void XamlApplyHandler8(global::Microsoft.UI.Xaml.Controls.ColumnDefinition instance);

		public delegate void XamlApplyHandler9(global::Microsoft.UI.Xaml.Controls.Grid instance);

		public delegate void XamlApplyHandler10(global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton instance);

		public delegate void XamlApplyHandler11(global::Microsoft.UI.Xaml.Controls.SymbolIcon instance);

		public delegate void XamlApplyHandler12(global::AlmeBex.Controls.WrapPanel instance);

		public delegate void XamlApplyHandler13(global::Microsoft.UI.Xaml.Controls.Image instance);

		public delegate void XamlApplyHandler14(global::Microsoft.UI.Xaml.Controls.Border instance);

		public delegate void XamlApplyHandler15(global::Microsoft.UI.Xaml.Controls.TextBox instance);

		public delegate void XamlApplyHandler16(global::AlmeBex.Controls.SafeStackPanel instance);

		public delegate void XamlApplyHandler17(global::AlmeBex.Controls.SafeGrid instance);

		public delegate void XamlApplyHandler18(global::Microsoft.UI.Xaml.Controls.Page instance);

		public delegate void XamlApplyHandler19(global::AlmeBex.Controls.CopyTextButton instance);

		public delegate void XamlApplyHandler20(global::Microsoft.UI.Xaml.Controls.HyperlinkButton instance);
	}
}
