/*
 * Declares eleven void callback types, each taking one element instance, including shapes and
 * icons; warnings are suppressed throughout.
 */
#pragma warning disable

namespace AlmeBex
{
	internal static class NotificationsPage_1c57944de007610bbbeb760020217370XamlApplyExtensions
	{
		public delegate void XamlApplyHandler0(global::Microsoft.UI.Xaml.Controls.TextBlock instance);

		public delegate void XamlApplyHandler1(global::Microsoft.UI.Xaml.Controls.Button instance);

		public delegate void XamlApplyHandler2(global::AlmeBex.Controls.LazyProgressRing instance);

		public delegate void XamlApplyHandler3(global::AlmeBex.Controls.WrapPanel instance);

		public delegate void XamlApplyHandler4(global::Microsoft.UI.Xaml.Controls.StackPanel instance);

		public delegate void XamlApplyHandler5(global::Microsoft.UI.Xaml.Controls.ListView instance);

		public delegate void XamlApplyHandler6(global::Microsoft.UI.Xaml.Controls.Grid instance);

		public delegate void XamlApplyHandler7(global::Microsoft.UI.Xaml.Controls.Page instance);

		public delegate void XamlApplyHandler8(global::Microsoft.UI.Xaml.Controls.ColumnDefinition instance);

		/// <summary>
		/// Ellipse is a Shape from the Shapes namespace, so a method taking Shape or
		/// FrameworkElement converts to this signature.
		/// </summary>
		public delegate void XamlApplyHandler9(global::Microsoft.UI.Xaml.Shapes.Ellipse instance);

		/// <summary>
		/// FontIcon is an IconElement, a sibling of SymbolIcon, so methods typed for IconElement
		/// convert to it.
		/// </summary>
		public delegate void XamlApplyHandler10(global::Microsoft.UI.Xaml.Controls.FontIcon instance);
	}
}
