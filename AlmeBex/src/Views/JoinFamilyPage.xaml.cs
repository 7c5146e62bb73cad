/*
 * Code-behind for a page whose data context is a JoinFamilyViewModel taken from the app's service
 * container; its click handlers either hand navigation to an enclosing AuthNavHost or sign out
 * through the running App.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace AlmeBex.Views;

public sealed partial class JoinFamilyPage : Page
{
    public JoinFamilyPage()
    {
        this.InitializeComponent();
        // GetRequiredService throws if the view model is not registered.
        DataContext = App.Services.GetRequiredService<AlmeBex.ViewModels.JoinFamilyViewModel>();
    }

    void OnGoToCreateFamily(object sender, RoutedEventArgs e)
    {
        // Navigate up to CreateFamilyPage in the AuthNavHost
        if (this.Parent is Frame frame && frame.Parent is AuthNavHost authHost)
        {
            // Reached only when the page sits directly in a Frame whose parent is an AuthNavHost;
            // otherwise the click does nothing.
            authHost.ShowCreateFamilyPage();
        }
    }

    async void OnSignOut(object sender, RoutedEventArgs e)
    {
        var app = Microsoft.UI.Xaml.Application.Current as AlmeBex.App;
        // Sign-out is silently skipped unless the current application is AlmeBex.App.
        if (app is not null)
        {
            await app.SignOutAsync();
        }
    }
}
