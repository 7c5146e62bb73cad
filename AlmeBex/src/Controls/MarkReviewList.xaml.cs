/*
 * Opens the Markdown file for a list row when that row's action is clicked. The row's title goes
 * through MarkReview.SanitizeFileName to build the file name, which is looked up in the quotes
 * folder and launched with its default app.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.Storage;
using AlmeBex.Helpers;
using AlmeBex.Services;
using AlmeBex.ViewModels.Fields;

namespace AlmeBex.Controls;

public sealed partial class MarkReviewList : UserControl
{
    public MarkReviewList()
    {
        InitializeComponent();
    }

    async void OnRowActionClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement {DataContext: ListRowViewModel {RowHasTitle: true, RowTitle: { } title}})
        {
            var dq = await FileManager.GetSubFolder(Folders.Quotes);
            if (dq is not null)
            {
                var filename = MarkReview.SanitizeFileName(title);
                // If no item has that name, or the item is not a file, file is null and nothing is
                // launched.
                var file = await dq.TryGetItemAsync($"{filename}.md") as StorageFile;
                if (file is not null)
                {
                    await Windows.System.Launcher.LaunchFileAsync(file);
                }
            }
        }
    }
}
