using System.Diagnostics.CodeAnalysis;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI.Text;
using AlmeBex.Core.Legal;

namespace AlmeBex.Controls;

/// <summary>
/// Renders the bundled dependency license catalog as a search-filtered, read-only list.
/// </summary>
public sealed partial class ThirdPartyLicensesPanel : UserControl
{
    /// <summary>
    /// All fields are readonly, so they are set only during construction and never replaced
    /// afterwards.
    /// </summary>
    private readonly TextBox _search;
    private readonly TextBlock _count;
    private readonly StackPanel _list;
    private readonly TextBlock _intro;
    private readonly ThirdPartyLicenseList _catalog;
    private readonly string _appName;
}
