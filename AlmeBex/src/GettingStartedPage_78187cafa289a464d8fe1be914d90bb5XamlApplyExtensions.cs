/*
 * Declares ten void callback types, each taking one element instance; warnings are suppressed
 * throughout.
 */
#pragma warning disable

namespace AlmeBex
{
	internal static class GettingStartedPage_78187cafa289a464d8fe1be914d90bb5XamlApplyExtensions
	{
		/// <summary>
		/// LazyProgressRing is from AlmeBex.Controls, and any rename there must be mirrored in this
		/// signature.
		/// </summary>
		public delegate void XamlApplyHandler0(global::AlmeBex.Controls.LazyProgressRing instance);

		public delegate void XamlApplyHandler1(global::Microsoft.UI.Xaml.Controls.TextBlock instance);

		public delegate void XamlApplyHandler2(global::Microsoft.UI.Xaml.Controls.StackPanel instance);

		public delegate void XamlApplyHandler3(global::Microsoft.UI.Xaml.Controls.Image instance);

		/// <summary>
		/// HyperlinkButton derives from ButtonBase, not from Button, so a method taking Button does
		/// not convert to this delegate, while one taking ButtonBase does.
		/// </summary>
		public delegate void XamlApplyHandler4(global::Microsoft.UI.Xaml.Controls.HyperlinkButton instance);

		public delegate void XamlApplyHandler5(global::Microsoft.UI.Xaml.Controls.Button instance);

		public delegate void XamlApplyHandler6(global::Microsoft.UI.Xaml.Controls.Border instance);

		public delegate void XamlApplyHandler7(global::Microsoft.UI.Xaml.Controls.Grid instance);

		public delegate void XamlApplyHandler8(global::Microsoft.UI.Xaml.Controls.ScrollViewer instance);

		public delegate void XamlApplyHandler9(global::Microsoft.UI.Xaml.Controls.Page instance);
	}
}
