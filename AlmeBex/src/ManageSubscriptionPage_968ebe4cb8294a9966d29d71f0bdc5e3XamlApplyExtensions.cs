/*
 * Declares four void callback types, each taking a single panel, scroller, grid or page instance;
 * nothing holds state, and warnings are suppressed throughout.
 */
#pragma warning disable

namespace AlmeBex
{
	internal static class ManageSubscriptionPage_968ebe4cb8294a9966d29d71f0bdc5e3XamlApplyExtensions
	{
		public delegate void XamlApplyHandler0(global::Microsoft.UI.Xaml.Controls.StackPanel instance);

		public delegate void XamlApplyHandler1(global::Microsoft.UI.Xaml.Controls.ScrollViewer instance);

		public delegate void XamlApplyHandler2(global::Microsoft.UI.Xaml.Controls.Grid instance);

		public delegate void XamlApplyHandler3(global::Microsoft.UI.Xaml.Controls.Page instance);
	}
}
