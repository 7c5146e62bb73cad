/*
 * Page whose constructor loads its XAML-declared content through InitializeComponent.
 */
using Microsoft.UI.Xaml.Controls;

namespace AlmeBex;

public sealed partial class MainPage : Page
{
    public MainPage()
    {
        this.InitializeComponent();
    }
}
