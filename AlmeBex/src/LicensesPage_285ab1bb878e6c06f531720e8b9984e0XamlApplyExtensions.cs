/*
 * Declares two void callback types, one taking a Grid and one a Page, with warnings suppressed.
 */
#pragma warning disable

namespace AlmeBex
{
	internal static class LicensesPage_285ab1bb878e6c06f531720e8b9984e0XamlApplyExtensions
	{
		public delegate void XamlApplyHandler0(global::Microsoft.UI.Xaml.Controls.Grid instance);

		public delegate void XamlApplyHandler1(global::Microsoft.UI.Xaml.Controls.Page instance);
	}
}
