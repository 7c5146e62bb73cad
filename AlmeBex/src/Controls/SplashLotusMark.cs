using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Uno.UI;
using Uno.UI.Xaml;
using Uno.UI.Xaml.Controls;
using Uno.UI.Xaml.Core;

namespace AlmeBex.Controls;

/// <summary>
/// The lotus mark shown on the splash screen, as a standalone control.
/// </summary>
public sealed partial class SplashLotusMark : UserControl
{
}
