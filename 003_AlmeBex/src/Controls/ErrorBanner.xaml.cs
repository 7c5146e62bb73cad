using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;

namespace AlmeBex.Controls;

public sealed partial class ErrorBanner
{
    /// <summary>The banner shows only while there is a message.</summary>
    private void OnMessageChangedPartial(string newValue, string oldValue)
    {
        var shown = !string.IsNullOrWhiteSpace(newValue);
        Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
        CopyLabel.Text = "Copy";
        if (shown && BringIntoViewWhenShown)
            StartBringIntoView();
    }

    private void OnActionsChangedPartial(object newValue, object oldValue) =>
        ActionsHost.Visibility = newValue is null ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>Copies the message, headed by its context when one is set, for a support request.</summary>
    private void OnCopyClickPartial(Button sender, string message)
    {
        var package = new DataPackage();
        package.SetText(string.IsNullOrEmpty(Context) ? message : $"{Context}: {message}");
        Clipboard.SetContent(package);
        CopyLabel.Text = "Copied";
    }
}
