/*
 * Shows a spelling session report whose view model comes from the app's service container and
 * loads from the navigation parameter. Delete asks for confirmation first, and reassign offers a
 * flyout of reader options. When the view model raises Deleted or Reassigned, the page navigates
 * back. Leaving the page stops speech and releases audio.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using AlmeBex.Core.Models;
using AlmeBex.ViewModels;

namespace AlmeBex.Views;

public sealed partial class SpellingSessionReportPage : Page
{
    private readonly SpellingSessionReportViewModel _vm;

    /// <summary>
    /// NarrowMaxWidth (900) stays below WideMinWidth (1000), so these width ranges never overlap.
    /// </summary>
    private const double WideMinWidth = 1000;
    private const double WideMaxWidth = 1320;
    private const double NarrowMaxWidth = 900;

    private bool _capturing;

    public SpellingSessionReportPage()
    {
        InitializeComponent();
        // GetRequiredService throws if the view model is not registered in App.Services.
        _vm = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<SpellingSessionReportViewModel>(App.Services);
        DataContext = _vm;
        // GoBack does nothing when the frame has no back history.
        _vm.Deleted += (_, _) => GoBack();
        _vm.Reassigned += (_, _) => GoBack();
    }

    private void GoBack()
    {
        if (Frame?.CanGoBack == true)
            Frame.GoBack();
    }

    private async void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog
        {
            Title = "Delete this report?",
            Content = _vm.DeleteConfirmBody,
            PrimaryButtonText = "Delete",
            CloseButtonText = "Cancel",
            XamlRoot = XamlRoot,
        };
        // Only the Delete button deletes; Cancel or dismissing the dialog leaves the report.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            await _vm.DeleteAsync();
    }

    private async void OnReassignClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button)
            return;
        var flyout = new MenuFlyout();
        // The flyout gets one item per option, and each handler keeps its own option because C#
        // gives each foreach iteration a fresh variable.
        foreach (var option in await _vm.GetReaderOptionsAsync())
        {
            var item = new MenuFlyoutItem { Text = option.Display };
            item.Click += async (_, _) => await _vm.CommitReassignAsync(option);
            flyout.Items.Add(item);
        }
        flyout.ShowAt(button);
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // A parameter of any other type leaves the view model unloaded.
        if (e.Parameter is SpellingSessionReportRequest request)
            await _vm.LoadAsync(request);
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        _vm.StopSpeaking();
        _vm.ReleaseAudio();
    }
}
