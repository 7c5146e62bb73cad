/*
 * Declares ten void callback types, each taking one layout, text, button or page instance; no
 * state is kept, and warnings are suppressed to the end of the file.
 */
#pragma warning disable

namespace AlmeBex
{
	internal static class FlipFixerPage_dce8e4e70f98406aa64f0f7d9a2fcda0XamlApplyExtensions
	{
		/// <summary>
		/// RowDefinition describes a Grid row and is not itself a UIElement, so it has no rendering
		/// members.
		/// </summary>
		public delegate void XamlApplyHandler0(global::Microsoft.UI.Xaml.Controls.RowDefinition instance);

		public delegate void XamlApplyHandler1(global::Microsoft.UI.Xaml.Controls.TextBlock instance);

		public delegate void XamlApplyHandler2(global::Microsoft.UI.Xaml.Controls.StackPanel instance);

		public delegate void XamlApplyHandler3(global::Microsoft.UI.Xaml.Controls.ItemsControl instance);

		public delegate void XamlApplyHandler4(global::Microsoft.UI.Xaml.Controls.Button instance);

		public delegate void XamlApplyHandler5(global::Microsoft.UI.Xaml.Controls.Border instance);

		public delegate void XamlApplyHandler6(global::Microsoft.UI.Xaml.Controls.Grid instance);

		public delegate void XamlApplyHandler7(global::Microsoft.UI.Xaml.Controls.ScrollViewer instance);

		public delegate void XamlApplyHandler8(global::Microsoft.UI.Xaml.Controls.Page instance);

		/// <summary>
		/// WrapPanel comes from AlmeBex.Controls, so renaming or moving it breaks this declaration.
		/// </summary>
		public delegate void XamlApplyHandler9(global::AlmeBex.Controls.WrapPanel instance);
	}
}
