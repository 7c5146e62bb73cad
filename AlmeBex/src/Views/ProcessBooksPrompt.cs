using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using AlmeBex.Core.Assistant.Actions;

namespace AlmeBex.Views;

/// <summary>
/// Confirmation flow for assistant "process books" plans. Lists the books a
/// selection resolves to before anything changes, and lets the user narrow the
/// selection to the exact books they mean.
/// </summary>
public static class ProcessBooksPrompt
{
    /// <summary>
    /// Shows the confirmation and, for a plan with per-book actions, a list of
    /// each book the selection resolved to, every one of them ticked, each with
    /// its own checkbox so individual books can be left out. Returns the plan to
    /// run with the excluded books removed, or null if the user cancelled.
    ///
    /// Plans without per-book actions get a plain confirmation.
    /// </summary>
    public static async Task<LibraryActionPlan?> ShowAsync(LibraryActionPlan plan, XamlRoot xamlRoot)
    {
        var actions = plan.Actions;
        // A null or empty action list counts as non-bulk, so there is never an empty checklist to
        // show.
        var bulk = actions != null && actions.Count > 0;
        if (!bulk)
        {
            // The plain confirmation hands back the caller's plan unchanged rather than a copy.
            return await ConfirmAsync(plan, xamlRoot) == ContentDialogResult.Primary ? plan : null;
        }

        var list = new StackPanel { Spacing = 6 };

        var summary = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6)
        };

        var toggleAll = new HyperlinkButton
        {
            Content = "Unselect all",
            Padding = default,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 6, 0, 0)
        };

        // Close is the default button, so pressing Enter cancels instead of processing.
        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = "Process books",
            Content = new StackPanel
            {
                Children = { summary, toggleAll, new ScrollViewer { Content = list } }
            },
            PrimaryButtonText = "Process books",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close
        };

        // A group may carry a header above its rows; each row stays the unit
        // the user can uncheck, in the order the library produced.
        void AddGroup(string? text, bool heading, int[] indices)
        {
            if (heading)
                list.Children.Add(new TextBlock
                {
                    Text = text,
                    Margin = new Thickness(0, 6, 0, 0),
                    Foreground = NativeControlsExtensions.SubduedText,
                    TextWrapping = TextWrapping.Wrap
                });

            foreach (var index in indices)
            {
                // The null-forgiving operator holds because this helper only runs on the bulk
                // path, where actions is non-null and non-empty.
                AddRow(actions![index]);
            }
        }

        void AddRow(LibraryAction action)
        {
            var heading2 = new TextBlock { TextWrapping = TextWrapping.Wrap };
            if (!string.IsNullOrEmpty(action.Title))
                heading2.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
                {
                    Text = action.Title,
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
                });
            if (!string.IsNullOrEmpty(action.Detail))
                heading2.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = $" by {action.Detail}" });

            // IsChecked is set before the Checked handler is attached, so building a row raises no
            // update.
            var cb = new CheckBox
            {
                IsChecked = true,
                Tag = action,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            var panel = new StackPanel();
            panel.Children.Add(heading2);
            panel.Margin = new Thickness(12, 0, 0, 0);

            if (!string.IsNullOrWhiteSpace(action.CoverPath))
            {
                var cover = UiControls.ResourcedImage(action.CoverPath, bookView: false);
                cover.VerticalAlignment = VerticalAlignment.Top;
                cover.Margin = new Thickness(0, 0, 8, 0);

                var content = new Grid();
                content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // The auto-width cover column plus a star text column let long titles wrap beside
                // the cover.
                content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Grid.SetColumn(cover, 0);
                Grid.SetColumn(panel, 1);
                content.Children.Add(cover);
                content.Children.Add(panel);

                cb.Content = content;
            }
            else
            {
                cb.Content = panel;
            }

            cb.Checked += (_, _) => UpdateToggle();
            cb.Unchecked += (_, _) => UpdateToggle();
            list.Children.Add(cb);
        }

        // Keeps the toggle link, the count and the Apply button in step with
        // the ticked rows; Apply stays disabled while nothing is ticked.
        void UpdateToggle()
        {
            var checkedCount = 0;
            foreach (var child in list.Children)
            {
                // Only CheckBox children count, so group header TextBlocks never affect the tally.
                if (child is CheckBox { IsChecked: true })
                    checkedCount++;
            }

            toggleAll.Content = checkedCount > 0 ? "Unselect all" : "Select all";
            summary.Text = $"{checkedCount} of {actions!.Count} books selected.";
            dialog.IsPrimaryButtonEnabled = checkedCount > 0;
        }

        // One headerless group covers every index from 0 to Count-1, giving one row per action in
        // library order; the label text is not shown.
        AddGroup("Same action for all books:", false, [.. Enumerable.Range(0, actions!.Count)]);
        // Rows start ticked without raising events, so this call sets the initial count, link text
        // and enabled Apply button.
        UpdateToggle();

        toggleAll.Click += (_, _) =>
        {
            var anyChecked = false;
            foreach (var child in list.Children)
            {
                if (child is CheckBox { IsChecked: true })
                {
                    anyChecked = true;
                    break;
                }
            }

            // If any row is ticked, all are cleared; only when none is ticked are all ticked. This
            // matches the link text.
            foreach (var child in list.Children)
            {
                if (child is CheckBox cb)
                    cb.IsChecked = !anyChecked;
            }
            UpdateToggle();
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            return null;

        var included = new List<LibraryAction>();
        foreach (var child in list.Children)
        {
            // The Tag holds each row's action, and walking the children keeps the library order.
            // Apply is disabled while nothing is ticked, so a Primary result always carries at
            // least one action.
            if (child is CheckBox { IsChecked: true, Tag: LibraryAction action })
                included.Add(action);
        }

        // The model's summary is carried over, so only the per-book list is trimmed.
        return new LibraryActionPlan(
            plan.ModelSummary,
            [
                .. included,
            ]);
    }

    /// <summary>
    /// Confirmation for a plan with nothing per-book to drill into (a query,
    /// or no matching actions). The caller's message says what the query
    /// matched.
    /// </summary>
    public static Task<ContentDialogResult> ConfirmAsync(LibraryActionPlan plan, XamlRoot xamlRoot)
    {
        _ = xamlRoot;
        return UiControls.AlertAsync(
            "Process books",
            plan.ModelSummary,
            "Process books",
            closeText: "Cancel",
            defaultButton: ContentDialogButton.Close);
    }
}
