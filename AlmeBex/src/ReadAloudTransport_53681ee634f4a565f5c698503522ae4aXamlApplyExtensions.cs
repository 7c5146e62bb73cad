/*
 * Declares sixteen void callback types, each taking one instance of a style, control, panel or
 * range element, ending with the UserControl. Warnings are suppressed for the file.
 */
#pragma warning disable

namespace AlmeBex
{
	internal static class ReadAloudTransport_53681ee634f4a565f5c698503522ae4aXamlApplyExtensions
	{
		/// <summary>
		/// Setter and the Style after it are dependency objects, not UIElements, so they have no
		/// layout or visual members.
		/// </summary>
		public delegate void XamlApplyHandler0(global::Microsoft.UI.Xaml.Setter instance);

		public delegate void XamlApplyHandler1(global::Microsoft.UI.Xaml.Style instance);

		public delegate void XamlApplyHandler2(global::Microsoft.UI.Xaml.Controls.TextBlock instance);

		public delegate void XamlApplyHandler3(global::Microsoft.UI.Xaml.Controls.Button instance);

		public delegate void XamlApplyHandler4(global::Microsoft.UI.Xaml.Controls.StackPanel instance);

		public delegate void XamlApplyHandler5(global::Microsoft.UI.Xaml.Controls.Border instance);

		public delegate void XamlApplyHandler6(global::Microsoft.UI.Xaml.Controls.ComboBox instance);

		/// <summary>
		/// ToggleButton sits in the Primitives namespace and shares ButtonBase with Button, but
		/// neither derives from the other.
		/// </summary>
		public delegate void XamlApplyHandler7(global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton instance);

		public delegate void XamlApplyHandler8(global::AlmeBex.Controls.WrapPanel instance);

		public delegate void XamlApplyHandler9(global::Microsoft.UI.Xaml.Controls.ColumnDefinition instance);

		public delegate void XamlApplyHandler10(global::Microsoft.UI.Xaml.Controls.Grid instance);

		/// <summary>
		/// Slider and the ProgressBar below both derive from RangeBase, so one method taking
		/// RangeBase converts to either delegate.
		/// </summary>
		public delegate void XamlApplyHandler11(global::Microsoft.UI.Xaml.Controls.Slider instance);

		public delegate void XamlApplyHandler12(global::Microsoft.UI.Xaml.Controls.Expander instance);

		public delegate void XamlApplyHandler13(global::AlmeBex.Controls.LazyProgressRing instance);

		public delegate void XamlApplyHandler14(global::Microsoft.UI.Xaml.Controls.ProgressBar instance);

		public delegate void XamlApplyHandler15(global::Microsoft.UI.Xaml.Controls.UserControl instance);
	}
}
