/*
 * Lets the user pick a library restore point, previews what restoring it would change, and
 * performs the restore on confirmation. The history is fetched once before anything is shown; if
 * the list is empty or the fetch fails, the method returns false without opening a dialog. A
 * background load, started just before the dialog opens, selects the first option, and that
 * selection fires the preview handler. The handler asks the service for a restore plan, lists up
 * to eight titles, and enables Restore only when the plan has restorable changes. A version
 * counter discards plans from outdated selections, and the method returns true only if the restore
 * call succeeds.
 */
using System.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using AlmeBex.Core.CloudBackend.Data.History;
using AlmeBex.Localization;

namespace AlmeBex.Views;

public static class RestoreLibraryPrompt
{
    /// <summary>
    /// When no logger is supplied, the error is not logged.
    /// </summary>
    private static void Log(ILogger? logger, Exception ex, string message) => logger?.LogError(ex, message);

    public static async Task<bool> ShowAsync(ILibraryHistoryService history, ILogger? logger, XamlRoot xamlRoot)
    {
        IReadOnlyList<LibraryChange> lines;
        try { lines = await history.GetHistoryAsync(); }
        catch (Exception ex) { Log(logger, ex, $"Failed to prepare restore prompt: {ex.Message}"); return false; }
        if (lines.Count == 0) return false;

        IReadOnlyList<LibraryChange> changes = Array.Empty<LibraryChange>();
        // Increases on each selection; a preview whose captured version no longer matches was
        // overtaken by a newer selection and is dropped.
        var planVersion = 0;
        // Holds the restore point of the latest selection and stays null if nothing is ever
        // selected.
        DateTimeOffset? target = null;
        TextBlock status = new() { Opacity = .7, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        RadioButtons choices = new() { MaxColumns = 2, Margin = new Thickness(0, 0, 0, 12) };
        foreach (var line in lines)
            choices.Items.Add(new RadioButton { Tag = line.RestorePoint, Content = $"{line.ChangedFrom.ToLocalTime():g} - {line.BooksChanged} books, {line.PagesChanged} pages" });
        StackPanel preview = new() { Spacing = 4 };
        ContentDialog dialog = new()
        {
            Title = Strings.MyAlmeBexHistory,
            XamlRoot = xamlRoot,
            CloseButtonText = Strings.CancelButton,
            PrimaryButtonText = Strings.Restore,
            DefaultButton = ContentDialogButton.Primary,
            Content = new StackPanel
            {
                Width = 500,
                Spacing = 8,
                Children = { new TextBlock { Text = Strings.RestoreLibraryBody, TextWrapping = TextWrapping.Wrap }, status, choices, preview },
            },
        };

        async Task LoadChangesAsync()
        {
            try
            {
                changes = await history.GetHistoryAsync();
                // Selecting index 0 fires SelectionChanged, so the first restore point's preview
                // loads without any user action.
                choices.SelectedIndex = 0;
            }
            catch (Exception ex) { Log(logger, ex, $"Failed to load library changes: {ex.Message}"); status.Text = Strings.NoLibraryRestoreDetails; status.Visibility = Visibility.Visible; }
        }

        async void OnChoiceChanged(object sender, SelectionChangedEventArgs e)
        {
            if (choices.SelectedItem is not RadioButton { Tag: DateTimeOffset selected }) return;
            // Example: two quick selections get versions 1 and 2; when plan 1 finishes,
            // planVersion is already 2, so that result is ignored.
            var version = ++planVersion;
            target = selected;
            status.Visibility = Visibility.Visible;
            // Restore stays disabled until this selection's plan arrives and shows at least one
            // change.
            dialog.IsPrimaryButtonEnabled = false;
            preview.Children.Clear();
            status.Text = Strings.PreviewingRestoredVersion;
            try
            {
                var planned = (await history.PlanRestoreAsync(selected)).Where(line => line.HasRestorableChanges).ToList();
                if (version != planVersion) return;
                var planValues = planned.Select(line => line.Title).Take(8).ToList();
                preview.Children.Add(planValues.Count == 0 ? new TextBlock { Text = Strings.NoChangesFromLatest, Opacity = .65, TextWrapping = TextWrapping.Wrap } : new TextBlock { Text = $"Preview: {string.Join(" • ", planValues)}", TextWrapping = TextWrapping.Wrap, FontSize = 12 });
                status.Visibility = Visibility.Collapsed;
                dialog.IsPrimaryButtonEnabled = planned.Count > 0;
            }
            catch (Exception ex) { Log(logger, ex, $"Failed to preview restore plans: {ex.Message}"); status.Text = Strings.NoLibraryRestoreDetails; status.Visibility = Visibility.Visible; }
        }
        choices.SelectionChanged += OnChoiceChanged;
        // Disabled until a preview finishes, so Restore cannot be pressed before a plan exists.
        dialog.IsPrimaryButtonEnabled = false;
        // Not awaited, so the dialog opens at once and the load may finish while it is showing.
        _ = LoadChangesAsync();
        // Unhooks the handler when the dialog closes, so later selection changes issue no more
        // plan requests.
        dialog.Closed += delegate { choices.SelectionChanged -= OnChoiceChanged; };
        // Restores and returns true only when Restore was pressed after a point was selected.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || target is not { } at) return false;
        // A failed restore is logged and reported to the caller as false.
        try { await history.RestoreAsync(at); return true; }
        catch (Exception ex) { Log(logger, ex, $"Failed to restore the library: {ex.Message}"); return false; }
    }
}
