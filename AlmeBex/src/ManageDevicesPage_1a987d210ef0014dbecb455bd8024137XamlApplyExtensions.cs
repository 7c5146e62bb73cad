/*
 * Declares nine void callback types, each taking one element instance, covering text, progress,
 * list, scroller, grid, button and page types, with all warnings suppressed for the file.
 */
#pragma warning disable

namespace AlmeBex
{
	internal static class ManageDevicesPage_1a987d210ef0014dbecb455bd8024137XamlApplyExtensions
	{
		public delegate void XamlApplyHandler0(global::Microsoft.UI.Xaml.Controls.TextBlock instance);

		public delegate void XamlApplyHandler1(global::AlmeBex.Controls.LazyProgressRing instance);

		public delegate void XamlApplyHandler2(global::Microsoft.UI.Xaml.Controls.ItemsControl instance);

		public delegate void XamlApplyHandler3(global::Microsoft.UI.Xaml.Controls.StackPanel instance);

		public delegate void XamlApplyHandler4(global::Microsoft.UI.Xaml.Controls.ScrollViewer instance);

		public delegate void XamlApplyHandler5(global::Microsoft.UI.Xaml.Controls.Grid instance);

		public delegate void XamlApplyHandler6(global::Microsoft.UI.Xaml.Controls.Page instance);

		/// <summary>
		/// ColumnDefinition is a grid descriptor, not a UIElement, even though it sits among visual
		/// element signatures.
		/// </summary>
		public delegate void XamlApplyHandler7(global::Microsoft.UI.Xaml.Controls.ColumnDefinition instance);

		public delegate void XamlApplyHandler8(global::Microsoft.UI.Xaml.Controls.Button instance);
	}
}
