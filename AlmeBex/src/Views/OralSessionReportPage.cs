/*
 * Shows the report for one oral session, bound to a view model taken from App.Services. Navigating
 * here subscribes to the view model's Gone event and loads the report when the navigation
 * parameter is an OralSessionReportRequest. Navigating away unsubscribes. Gone sends the frame
 * back. Buttons start analysis, delete after confirmation, or reassign through a flyout of reader
 * options.
 */
namespace AlmeBex.Views;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using AlmeBex.ViewModels;
public sealed partial class OralSessionReportPage : Page
{
    private readonly OralSessionReportViewModel _vm;
    public OralSessionReportPage()
    {
        _vm = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<OralSessionReportViewModel>(App.Services);
        InitializeComponent();
        DataContext = _vm;
    }
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // The handler is added on each arrival and removed in OnNavigatedFrom, so repeated visits
        // keep a single subscription.
        _vm.Gone += OnGone;
        // A null or different parameter skips loading and leaves the view model as it was.
        if (e.Parameter is OralSessionReportRequest request)
            await _vm.LoadAsync(request);
    }
    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        _vm.Gone -= OnGone;
    }
    private void OnGone(object? sender, EventArgs e)
    {
        // The page stays put when the frame has no back history.
        if (Frame?.CanGoBack == true)
            Frame.GoBack();
    }
    private async void OnAnalyseClick(object sender, RoutedEventArgs e)
    {
        await _vm.AnalyseAsync();
    }
    private async void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        var confirm = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Delete this conversation?",
            Content = "Its turns and feedback are deleted with it.",
            PrimaryButtonText = "Delete",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };
        // Only the Delete button returns Primary, so Cancel or dismissing the dialog deletes
        // nothing.
        if (await confirm.ShowAsync() == ContentDialogResult.Primary)
            await _vm.DeleteAsync();
    }
    private async void OnReassignClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button button)
        {
            // Options are fetched again on each click and a new flyout is built. An empty list
            // shows an empty flyout.
            var options = await _vm.GetReaderOptionsAsync();
            var flyout = new MenuFlyout();
            foreach (var option in options)
            {
                var menuItem = new MenuFlyoutItem
                {
                    Text = option.Display
                };
                menuItem.Click += async (s, ev) =>
                {
                    var ok = await _vm.CommitReassignAsync(option);
                    // The page closes only after a successful reassignment that CloseCommand
                    // currently allows.
                    if (ok && _vm.CloseCommand.CanExecute(null))
                    {
                        _vm.CloseCommand.Execute(null);
                    }
                };
                flyout.Items.Add(menuItem);
            }
            flyout.ShowAt(button);
        }
    }
}
