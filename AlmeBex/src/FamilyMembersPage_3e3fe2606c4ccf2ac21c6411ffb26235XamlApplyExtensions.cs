/*
 * Declares nine void callback types, each taking one instance of a single element type, from text
 * and buttons to lists and the Page itself; warnings are suppressed throughout.
 */
#pragma warning disable

namespace AlmeBex
{
	internal static class FamilyMembersPage_3e3fe2606c4ccf2ac21c6411ffb26235XamlApplyExtensions
	{
		public delegate void XamlApplyHandler0(global::Microsoft.UI.Xaml.Controls.TextBlock instance);

		public delegate void XamlApplyHandler1(global::Microsoft.UI.Xaml.Controls.Button instance);

		public delegate void XamlApplyHandler2(global::AlmeBex.Controls.LazyProgressRing instance);

		public delegate void XamlApplyHandler3(global::AlmeBex.Controls.WrapPanel instance);

		public delegate void XamlApplyHandler4(global::Microsoft.UI.Xaml.Controls.StackPanel instance);

		public delegate void XamlApplyHandler5(global::Microsoft.UI.Xaml.Controls.ItemsControl instance);

		/// <summary>
		/// With ListView as the parameter type, a bound method reaches list-only members without a
		/// cast, unlike with the ItemsControl signature above.
		/// </summary>
		public delegate void XamlApplyHandler6(global::Microsoft.UI.Xaml.Controls.ListView instance);

		public delegate void XamlApplyHandler7(global::Microsoft.UI.Xaml.Controls.Grid instance);

		public delegate void XamlApplyHandler8(global::Microsoft.UI.Xaml.Controls.Page instance);
	}
}
