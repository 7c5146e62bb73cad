/*
 * Code-behind for a user control whose constructor only loads its XAML.
 */
using Microsoft.UI.Xaml.Controls;

namespace AlmeBex.Controls;

public sealed partial class ReadingMistakeList : UserControl
{
	public ReadingMistakeList()
	{
		InitializeComponent();
	}
}
