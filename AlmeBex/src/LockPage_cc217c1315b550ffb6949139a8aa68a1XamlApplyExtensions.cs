/*
 * Declares eleven void callback types, each taking one instance of a text, password, button, panel
 * or page element; warnings are suppressed throughout.
 */
#pragma warning disable

namespace AlmeBex
{
	internal static class LockPage_cc217c1315b550ffb6949139a8aa68a1XamlApplyExtensions
	{
		public delegate void XamlApplyHandler0(global::Microsoft.UI.Xaml.Controls.RowDefinition instance);

		public delegate void XamlApplyHandler1(global::Microsoft.UI.Xaml.Controls.Image instance);

		public delegate void XamlApplyHandler2(global::Microsoft.UI.Xaml.Controls.TextBlock instance);

		public delegate void XamlApplyHandler3(global::Microsoft.UI.Xaml.Controls.StackPanel instance);

		/// <summary>
		/// PasswordBox is a separate Control, not a TextBox subclass, so methods typed for TextBox
		/// do not convert to it.
		/// </summary>
		public delegate void XamlApplyHandler4(global::Microsoft.UI.Xaml.Controls.PasswordBox instance);

		public delegate void XamlApplyHandler5(global::Microsoft.UI.Xaml.Controls.Button instance);

		public delegate void XamlApplyHandler6(global::Microsoft.UI.Xaml.Controls.HyperlinkButton instance);

		public delegate void XamlApplyHandler7(global::AlmeBex.Controls.SafeStackPanel instance);

		/// <summary>
		/// SafeGrid comes from AlmeBex.Controls and is distinct from the Grid type in
		/// Microsoft.UI.Xaml.Controls.
		/// </summary>
		public delegate void XamlApplyHandler8(global::AlmeBex.Controls.SafeGrid instance);

		public delegate void XamlApplyHandler9(global::Microsoft.UI.Xaml.Controls.ScrollViewer instance);

		public delegate void XamlApplyHandler10(global::Microsoft.UI.Xaml.Controls.Page instance);
	}
}
