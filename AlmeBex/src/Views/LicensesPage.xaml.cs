/*
 * WinUI page that only loads its XAML-declared content.
 */
using Microsoft.UI.Xaml.Controls;

namespace AlmeBex.Views
{
	public sealed partial class LicensesPage : Page
	{
		public LicensesPage()
		{
			// Builds the controls declared in the XAML.
			InitializeComponent();
		}
	}
}
