/*
 * Declares twelve void callback types, each taking one element instance, among them layout, icon
 * and repeater types; warnings are suppressed for the file.
 */
#pragma warning disable

namespace AlmeBex
{
	internal static class HomePage_5848a203c375ee286f7d4f1e6d54d140XamlApplyExtensions
	{
		public delegate void XamlApplyHandler0(global::Microsoft.UI.Xaml.Controls.TextBlock instance);

		public delegate void XamlApplyHandler1(global::Microsoft.UI.Xaml.Controls.Button instance);

		public delegate void XamlApplyHandler2(global::Microsoft.UI.Xaml.Controls.StackPanel instance);

		public delegate void XamlApplyHandler3(global::Microsoft.UI.Xaml.Controls.Border instance);

		/// <summary>
		/// SymbolIcon is an IconElement, so a method accepting IconElement also converts to this
		/// delegate.
		/// </summary>
		public delegate void XamlApplyHandler4(global::Microsoft.UI.Xaml.Controls.SymbolIcon instance);

		public delegate void XamlApplyHandler5(global::Microsoft.UI.Xaml.Controls.ColumnDefinition instance);

		public delegate void XamlApplyHandler6(global::Microsoft.UI.Xaml.Controls.Grid instance);

		public delegate void XamlApplyHandler7(global::Microsoft.UI.Xaml.Controls.HyperlinkButton instance);

		public delegate void XamlApplyHandler8(global::AlmeBex.Controls.ColumnGridLayout instance);

		/// <summary>
		/// ItemsRepeater is not an ItemsControl, so methods typed for ItemsControl do not convert
		/// to this delegate.
		/// </summary>
		public delegate void XamlApplyHandler9(global::Microsoft.UI.Xaml.Controls.ItemsRepeater instance);

		public delegate void XamlApplyHandler10(global::Microsoft.UI.Xaml.Controls.ScrollViewer instance);

		public delegate void XamlApplyHandler11(global::Microsoft.UI.Xaml.Controls.Page instance);
	}
}
