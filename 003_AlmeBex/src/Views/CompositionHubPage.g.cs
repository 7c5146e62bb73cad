using System;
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
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            _vm.AttemptOpenRequested = OnAttemptOpened;
        }

        private void OnAttemptOpened(Guid attemptId) =>
            this.Frame?.Navigate(typeof(CompositionShellPage), attemptId.ToString());

        private void OnOpenPortfolio(object sender, RoutedEventArgs e) =>
            this.Frame?.Navigate(typeof(CompositionPortfolioUploadPage));
    }
}
