using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace AlmeBex.Services;

/// <summary>Shows a dialog without taking the place of one already open.</summary>
public static class ContentDialogShowing
{
    /// <summary>
    /// Shows <paramref name="dialog"/> unless another dialog is open on its window, in which case it
    /// answers <see cref="ContentDialogResult.None"/> (only one dialog may be open at a time).
    /// </summary>
    public static async Task<ContentDialogResult> ShowNoStealAsync(this ContentDialog dialog)
    {
        if (dialog.XamlRoot is { } root
            && VisualTreeHelper.GetOpenPopupsForXamlRoot(root).Any(p => p.Child is ContentDialog))
        {
            return ContentDialogResult.None;
        }

        return await dialog.ShowAsync();
    }
}
