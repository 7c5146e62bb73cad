/*
 * Declares ten void callback types, each taking one instance of a text, input, button, panel or
 * page element; warnings are suppressed throughout.
 */
#pragma warning disable

namespace AlmeBex
{
	internal static class JoinFamilyPage_a57f6d689ab4ab658249240f09b36df7XamlApplyExtensions
	{
		public delegate void XamlApplyHandler0(global::Microsoft.UI.Xaml.Controls.TextBlock instance);

		/// <summary>
		/// Run lives in the Documents namespace and is an inline text element, not a UIElement, so
		/// it has no layout members of its own.
		/// </summary>
		public delegate void XamlApplyHandler1(global::Microsoft.UI.Xaml.Documents.Run instance);

		public delegate void XamlApplyHandler2(global::Microsoft.UI.Xaml.Controls.TextBox instance);

		public delegate void XamlApplyHandler3(global::Microsoft.UI.Xaml.Controls.Button instance);

		public delegate void XamlApplyHandler4(global::Microsoft.UI.Xaml.Controls.HyperlinkButton instance);

		public delegate void XamlApplyHandler5(global::AlmeBex.Controls.LazyProgressRing instance);

		public delegate void XamlApplyHandler6(global::AlmeBex.Controls.SafeStackPanel instance);

		public delegate void XamlApplyHandler7(global::AlmeBex.Controls.SafeGrid instance);

		public delegate void XamlApplyHandler8(global::Microsoft.UI.Xaml.Controls.ScrollViewer instance);

		public delegate void XamlApplyHandler9(global::Microsoft.UI.Xaml.Controls.Page instance);
	}
}
