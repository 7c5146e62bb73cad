/*
 * Declares thirteen void callback types, each taking one element instance, from error banners and
 * inputs to lists, checkboxes and the UserControl; warnings are suppressed throughout.
 */
#pragma warning disable

namespace AlmeBex
{
	internal static class ReaderCommentsPanel_0f73296d9060a7da5cc7303585eb6bb4XamlApplyExtensions
	{
		public delegate void XamlApplyHandler0(global::AlmeBex.Controls.ErrorBanner instance);

		public delegate void XamlApplyHandler1(global::Microsoft.UI.Xaml.Controls.TextBox instance);

		public delegate void XamlApplyHandler2(global::Microsoft.UI.Xaml.Controls.TextBlock instance);

		public delegate void XamlApplyHandler3(global::Microsoft.UI.Xaml.Controls.ItemsControl instance);

		public delegate void XamlApplyHandler4(global::Microsoft.UI.Xaml.Controls.StackPanel instance);

		public delegate void XamlApplyHandler5(global::Microsoft.UI.Xaml.Controls.ComboBox instance);

		public delegate void XamlApplyHandler6(global::Microsoft.UI.Xaml.Controls.Button instance);

		public delegate void XamlApplyHandler7(global::AlmeBex.Controls.WrapPanel instance);

		public delegate void XamlApplyHandler8(global::AlmeBex.Controls.SafeStackPanel instance);

		public delegate void XamlApplyHandler9(global::Microsoft.UI.Xaml.Controls.UserControl instance);

		/// <summary>
		/// CheckBox is a ToggleButton, so its instances fit any parameter typed as ToggleButton or
		/// ButtonBase.
		/// </summary>
		public delegate void XamlApplyHandler10(global::Microsoft.UI.Xaml.Controls.CheckBox instance);

		public delegate void XamlApplyHandler11(global::AlmeBex.Controls.CopyTextButton instance);

		/// <summary>
		/// Border is a FrameworkElement, not a Control, so a method typed for Control doesn't
		/// convert to this delegate.
		/// </summary>
		public delegate void XamlApplyHandler12(global::Microsoft.UI.Xaml.Controls.Border instance);
	}
}
