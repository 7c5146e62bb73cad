/*
 * Shows the word-list portfolio page. Its constructor sets the view model from the app's service
 * provider as DataContext, and each navigation to the page awaits that view model's LoadAsync.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using AlmeBex.ViewModels;

namespace AlmeBex.Views;

public sealed partial class WordListPortfolioPage : Page
{
    private WordListPortfolioViewModel Vm => (WordListPortfolioViewModel)this.DataContext;

    public WordListPortfolioPage()
    {
        this.InitializeComponent();
        this.DataContext = App.Services.GetRequiredService<WordListPortfolioViewModel>();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        await this.Vm.LoadAsync();
    }
}
