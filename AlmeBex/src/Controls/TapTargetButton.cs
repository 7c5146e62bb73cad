using System.Diagnostics.CodeAnalysis;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace AlmeBex.Controls;

/// <summary>
/// A <see cref="Button"/> whose hit area grows to the platform's minimum touch target
/// while its visible content keeps its intrinsic size.
/// </summary>
public partial class TapTargetButton : CardWordCell
{
}
