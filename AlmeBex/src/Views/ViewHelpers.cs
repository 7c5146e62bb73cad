using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace AlmeBex.Views;

/// <summary>Spacing shared by the pages built in code.</summary>
internal static class UiSpacing
{
    public const double ListGap = 8;
}

internal static class NativeControlsExtensions
{
    /// <summary>The theme's secondary text brush.</summary>
    public static Brush SubduedText => (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"];
}

internal static class ExceptionHelper
{
    /// <summary>Logs a failure the user is not told about.</summary>
    public static void LogNoDialog(ILogger logger, Exception exception, string message) => logger.LogWarning(exception, message);
}

internal static class DialogHelper
{
    /// <summary>Shows the messages, one paragraph each; <paramref name="closeCurrent"/> first closes a dialog already open, since only one can show at a time.</summary>
    public static async Task<ContentDialogResult> ShowAsync(
        IReadOnlyList<string> messages,
        XamlRoot xamlRoot,
        string primaryButtonText,
        ContentDialogButton defaultButton,
        bool closeCurrent = false)
    {
        if (closeCurrent)
        {
            foreach (var popup in VisualTreeHelper.GetOpenPopupsForXamlRoot(xamlRoot))
                (popup.Child as ContentDialog)?.Hide();
        }
        var dialog = new ContentDialog
        {
            Content = new TextBlock { Text = string.Join("\n\n", messages), TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = primaryButtonText,
            CloseButtonText = Strings.CancelButton,
            DefaultButton = defaultButton,
            XamlRoot = xamlRoot,
        };
        return await dialog.ShowAsync();
    }
}

internal static class UiControls
{
    /// <summary>An image of the file or resource at <paramref name="path"/>, cover-sized for a book view, thumbnail-sized otherwise.</summary>
    public static Image ResourcedImage(string path, bool bookView) => new()
    {
        Source = new BitmapImage(new Uri(path, UriKind.RelativeOrAbsolute)),
        Width = bookView ? 96 : 48,
        Stretch = Stretch.Uniform,
    };

    /// <summary>A message dialog over the app's window.</summary>
    public static async Task<ContentDialogResult> AlertAsync(
        string title,
        string message,
        string primaryButtonText,
        string closeText,
        ContentDialogButton defaultButton)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            PrimaryButtonText = primaryButtonText,
            CloseButtonText = closeText,
            DefaultButton = defaultButton,
            XamlRoot = MainWindow.Instance?.Content?.XamlRoot,
        };
        return await dialog.ShowAsync();
    }
}
