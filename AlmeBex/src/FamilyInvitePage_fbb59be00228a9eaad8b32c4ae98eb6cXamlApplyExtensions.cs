/*
 * Declares seventeen void callback types, each receiving one instance of a single element type,
 * from text, input and list controls to visual-state objects. Nothing here keeps state, and
 * warnings are suppressed for the whole file.
 */
#pragma warning disable

namespace AlmeBex
{
	internal static class FamilyInvitePage_fbb59be00228a9eaad8b32c4ae98eb6cXamlApplyExtensions
	{
		public delegate void XamlApplyHandler0(global::Microsoft.UI.Xaml.Controls.TextBlock instance);

		public delegate void XamlApplyHandler1(global::Microsoft.UI.Xaml.Controls.TextBox instance);

		/// <summary>
		/// ComboBox derives from ItemsControl through Selector, so a method taking ItemsControl
		/// converts to this delegate as well.
		/// </summary>
		public delegate void XamlApplyHandler2(global::Microsoft.UI.Xaml.Controls.ComboBox instance);

		public delegate void XamlApplyHandler3(global::Microsoft.UI.Xaml.Controls.Button instance);

		public delegate void XamlApplyHandler4(global::AlmeBex.Controls.LazyProgressRing instance);

		public delegate void XamlApplyHandler5(global::Microsoft.UI.Xaml.Controls.StackPanel instance);

		public delegate void XamlApplyHandler6(global::AlmeBex.Controls.SafeStackPanel instance);

		public delegate void XamlApplyHandler7(global::Microsoft.UI.Xaml.Controls.ListView instance);

		/// <summary>
		/// Run is an inline text element from the Documents namespace rather than a UIElement, so
		/// an instance of it has no layout members of its own.
		/// </summary>
		public delegate void XamlApplyHandler8(global::Microsoft.UI.Xaml.Documents.Run instance);

		public delegate void XamlApplyHandler9(global::Microsoft.UI.Xaml.Controls.Border instance);

		/// <summary>
		/// VisualState, AdaptiveTrigger, Setter and VisualStateGroup are dependency objects that
		/// describe state changes, not visible elements.
		/// </summary>
		public delegate void XamlApplyHandler10(global::Microsoft.UI.Xaml.VisualState instance);

		public delegate void XamlApplyHandler11(global::Microsoft.UI.Xaml.AdaptiveTrigger instance);

		public delegate void XamlApplyHandler12(global::Microsoft.UI.Xaml.Setter instance);

		public delegate void XamlApplyHandler13(global::Microsoft.UI.Xaml.VisualStateGroup instance);

		public delegate void XamlApplyHandler14(global::Microsoft.UI.Xaml.Controls.ScrollViewer instance);

		public delegate void XamlApplyHandler15(global::Microsoft.UI.Xaml.Controls.Page instance);

		public delegate void XamlApplyHandler16(global::AlmeBex.Controls.WrapPanel instance);
	}
}
