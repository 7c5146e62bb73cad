/*
 * Asks for confirmation before a report action that rewrites or removes a reading, and returns the
 * button the user chose.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace AlmeBex.Views;

/// <summary>Asks before a report action that rewrites or removes a reading.</summary>
internal static class ReanalysisConfirmDialog
{
    public static async Task<ContentDialogResult> ShowAsync(XamlRoot xamlRoot, string title, string message)
    {
        // Cancel is the default button, so pressing Enter doesn't continue.
        var dialog = new ContentDialog
        {
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = "Continue",
            CloseButtonText = Strings.CancelButton,
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = xamlRoot,
        };
        return await dialog.ShowAsync();
    }
}
