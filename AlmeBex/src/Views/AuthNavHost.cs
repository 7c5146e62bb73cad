using Microsoft.UI.Xaml.Controls;

namespace AlmeBex.Views;

/// <summary>Hosts the family set-up pages (join, create) in a frame of their own.</summary>
public sealed partial class AuthNavHost : UserControl
{
    private readonly Frame _frame = new();

    public AuthNavHost()
    {
        Content = _frame;
    }

    public Frame Frame => _frame;

    public void ShowCreateFamilyPage() => _frame.Navigate(typeof(CreateFamilyPage));
}
