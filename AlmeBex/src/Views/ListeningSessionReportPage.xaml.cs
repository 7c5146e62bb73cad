/*
 * Shows a listening session report whose state lives in a view model taken from the app's service
 * container and set as the data context, so the XAML bindings read from it. Navigating here with a
 * report request initializes that view model and loads the report. Two button handlers pass a
 * per-answer correction save and a reader reassignment to the view model. Rejected input and
 * thrown errors are shown in dialogs attached to this page's XamlRoot. Reassignment builds a menu
 * from options fetched at click time.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using AlmeBex.ViewModels;

namespace AlmeBex.Views;

public sealed partial class ListeningSessionReportPage : Page
{
    /// <summary>
    /// One view model instance serves the page for its whole lifetime, and every handler below
    /// works through it.
    /// </summary>
    private readonly ListeningSessionReportViewModel _vm;

    public ListeningSessionReportPage()
    {
        InitializeComponent();
        // GetRequiredService throws if the view model type is not registered, so construction
        // fails instead of leaving the page without data.
        _vm = App.Services.GetRequiredService<ListeningSessionReportViewModel>();
        DataContext = _vm;
    }

    /// <summary>
    /// Only a ListeningSessionReportRequest parameter is taken; any other parameter loads nothing.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        if (e.Parameter is ListeningSessionReportRequest request)
        {
            _vm.Initialize(request);
            await _vm.LoadAsync();
        }
    }

    private async void OnSaveCorrectionsClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // The button sits in an answer's row, so its DataContext is that answer.
        if (sender is not Button { DataContext: ListeningAnswerVm item })
            return;
        try
        {
            // The row's answer object is passed to the view model, which checks its dates and
            // saves it.
            var ok = await _vm.SaveCorrectionAsync(item);
            // False means the entered dates were rejected; thrown errors are reported separately
            // below.
            if (!ok)
            {
                var dlg = new Microsoft.UI.Xaml.Controls.ContentDialog
                {
                    Title = "Cannot save",
                    Content = "Enter valid start and end dates (Word or EPUB: local date yyyy-MM-dd; enter in the session time zone).",
                    CloseButtonText = "OK",
                    XamlRoot = XamlRoot,
                };
                // The dialog task is discarded, so the handler returns without waiting for the
                // user to close the dialog.
                _ = dlg.ShowAsync();
            }
        }
        catch (Exception ex)
        {
            var dlg = new Microsoft.UI.Xaml.Controls.ContentDialog
            {
                Title = "Save failed",
                Content = ex.Message,
                CloseButtonText = "OK",
                XamlRoot = XamlRoot,
            };
            _ = dlg.ShowAsync();
        }
    }

    private async void OnReassignClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (sender is not Button button)
            return;
        try
        {
            // Options are fetched on each click, so the menu lists the readers available at that
            // moment.
            var options = await _vm.GetReassignOptionsAsync();
            // Shows a message instead of opening an empty menu.
            if (options.Count == 0)
            {
                var empty = new Microsoft.UI.Xaml.Controls.ContentDialog
                {
                    Title = "Reassign reader",
                    Content = "No other readers are available.",
                    CloseButtonText = "OK",
                    XamlRoot = XamlRoot,
                };
                _ = empty.ShowAsync();
                return;
            }

            var flyout = new MenuFlyout();
            foreach (var option in options)
            {
                // Each item's handler captures its own loop option, so clicking an item reassigns
                // to that reader.
                var item = new MenuFlyoutItem { Text = option.Display };
                // Errors are caught inside the handler because the outer try has already finished
                // when a menu item is clicked.
                item.Click += async (_, _) =>
                {
                    try
                    {
                        await _vm.ReassignToReaderAsync(option);
                        // Re-evaluates every x:Bind on the page so the header reflects the new
                        // reader.
                        Bindings.Update();
                    }
                    catch (Exception ex)
                    {
                        var dlg = new Microsoft.UI.Xaml.Controls.ContentDialog
                        {
                            Title = "Reassignment failed",
                            Content = ex.Message,
                            CloseButtonText = "OK",
                            XamlRoot = XamlRoot,
                        };
                        _ = dlg.ShowAsync();
                    }
                };
                flyout.Items.Add(item);
            }

            // The menu opens anchored to the clicked button.
            flyout.ShowAt(button);
        }
        catch (Exception ex)
        {
            // This catch covers failures while fetching options or building the menu, not failures
            // of the reassignment itself.
            var dlg = new Microsoft.UI.Xaml.Controls.ContentDialog
            {
                Title = "Reassignment failed",
                Content = ex.Message,
                CloseButtonText = "OK",
                XamlRoot = XamlRoot,
            };
            _ = dlg.ShowAsync();
        }
    }
}
