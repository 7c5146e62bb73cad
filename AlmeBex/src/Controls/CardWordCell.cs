using Microsoft.UI.Xaml.Controls;

namespace AlmeBex.Controls;

/// <summary>A tappable word cell of a reading report; its DataContext is the cell it stands for.</summary>
public partial class CardWordCell : Button
{
}
