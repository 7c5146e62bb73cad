/*
 * Resolves its view model from the app's service container, binds it, and while shown turns the
 * view model's report requests into navigation to the report page.
 */
using AlmeBex.Services;
using AlmeBex.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using AlmeBex.Core;
using AlmeBex.ViewModels;

namespace AlmeBex.Views;

public sealed partial class OralPracticePage : Page
{
    private readonly OralPracticeViewModel _vm;

    public OralPracticePage()
    {
        InitializeComponent();
        _vm = App.Services!.GetRequiredService<OralPracticeViewModel>();
        DataContext = _vm;
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        // Paired with the removal on leaving, so repeated visits never stack duplicate handlers.
        _vm.OpenReportRequested += OnSessionReportRequested;
        _vm.LoadCommand.Execute(null);
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        _vm.OpenReportRequested -= OnSessionReportRequested;
        _vm.Leave();
    }

    /// <summary>
    /// The request object travels as the navigation parameter.
    /// </summary>
    private void OnSessionReportRequested(object? sender, OralSessionReportRequest request) =>
        Frame.Navigate(typeof(OralSessionReportPage), request);
}
