/*
 * Declares fourteen void callback types, each receiving one element instance, from grid
 * descriptors and text to status bars, copy buttons and checkboxes; warnings are suppressed for
 * the file.
 */
#pragma warning disable

namespace AlmeBex
{
	internal static class ListeningSessionReportPage_0c0ee3d35e16842d4d10fb0cd22eaacaXamlApplyExtensions
	{
		/// <summary>
		/// RowDefinition and the ColumnDefinition that follows are grid descriptors, not
		/// UIElements, and have no rendering members.
		/// </summary>
		public delegate void XamlApplyHandler0(global::Microsoft.UI.Xaml.Controls.RowDefinition instance);

		public delegate void XamlApplyHandler1(global::Microsoft.UI.Xaml.Controls.ColumnDefinition instance);

		public delegate void XamlApplyHandler2(global::Microsoft.UI.Xaml.Controls.TextBlock instance);

		public delegate void XamlApplyHandler3(global::Microsoft.UI.Xaml.Controls.StackPanel instance);

		public delegate void XamlApplyHandler4(global::Microsoft.UI.Xaml.Controls.Button instance);

		public delegate void XamlApplyHandler5(global::Microsoft.UI.Xaml.Controls.Grid instance);

		public delegate void XamlApplyHandler6(global::AlmeBex.Controls.LazyProgressRing instance);

		public delegate void XamlApplyHandler7(global::Microsoft.UI.Xaml.Controls.InfoBar instance);

		public delegate void XamlApplyHandler8(global::Microsoft.UI.Xaml.Controls.ItemsControl instance);

		public delegate void XamlApplyHandler9(global::Microsoft.UI.Xaml.Controls.Border instance);

		/// <summary>
		/// CopyTextButton is declared in AlmeBex.Controls, so moving or renaming it there breaks
		/// this line.
		/// </summary>
		public delegate void XamlApplyHandler10(global::AlmeBex.Controls.CopyTextButton instance);

		public delegate void XamlApplyHandler11(global::Microsoft.UI.Xaml.Controls.ScrollViewer instance);

		public delegate void XamlApplyHandler12(global::Microsoft.UI.Xaml.Controls.Page instance);

		/// <summary>
		/// CheckBox derives from ToggleButton and ButtonBase, so a method taking either base type
		/// converts to this delegate.
		/// </summary>
		public delegate void XamlApplyHandler13(global::Microsoft.UI.Xaml.Controls.CheckBox instance);
	}
}
