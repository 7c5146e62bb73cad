using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace AlmeBex.Views
{
    /// <summary>
    /// CompositionHubPage
    /// </summary>
    public sealed partial class CompositionHubPage : Page
    {
        private readonly global::AlmeBex.ViewModels.CompositionHubViewModel _vm;

        public CompositionHubPage()
        {
            InitializeComponent();
            _vm = App.Services.GetRequiredService<global::AlmeBex.ViewModels.CompositionHubViewModel>();
            DataContext = _vm;
        }

        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            await _vm.LoadAsync();
        }

        private void OnAttemptOpened(Guid attemptId) =>
            this.Frame?.Navigate(typeof(CompositionShellPage), attemptId.ToString());

        private void OnOpenPortfolio(object sender, RoutedEventArgs e) =>
            this.Frame?.Navigate(typeof(CompositionPortfolioPage));
    }
}
