/*
 * Shows a fixed report dialog whose title depends on whether a feed or a folder is reported; the
 * method finishes when the dialog closes and does not read which button was pressed.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using AlmeBex.Localization;

namespace AlmeBex.Views;

public static class ReportKeyDialog
{
    public static async Task ShowAsync(ReportKeyKind kind, XamlRoot xamlRoot)
    {
        // Any kind other than Folder, which here can only be Feed, gets the feed title.
        var isFolder = kind == ReportKeyKind.Folder;
        var dialog = new ContentDialog
        {
            Title = isFolder ? Strings.ReportFolderTitle : Strings.ReportFeedTitle,
            Content = Strings.ReportKeyBody,
            PrimaryButtonText = Strings.SubmitButton,
            CloseButtonText = Strings.CancelButton,
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = xamlRoot,
        };
        await dialog.ShowAsync();
    }
}

/// <summary>What a report key describes.</summary>
public enum ReportKeyKind
{
    Feed,
    Folder,
}
