using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;

namespace AlmeBex.Controls;

/// <summary>
/// Toggle button used as a cell of a connected segment group.
/// </summary>
public partial class SegmentToggleButton : ToggleButton
{
}
