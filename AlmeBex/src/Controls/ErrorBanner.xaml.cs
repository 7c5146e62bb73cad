using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;

namespace AlmeBex.Controls;

public sealed partial class ErrorBanner
{
    public static readonly DependencyProperty IsOpenProperty =
        DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(ErrorBanner),
            new PropertyMetadata(true, (d, _) => ((ErrorBanner)d).UpdateShown()));

    public static readonly DependencyProperty ReportKeyTextProperty =
        DependencyProperty.Register(nameof(ReportKeyText), typeof(string), typeof(ErrorBanner), new PropertyMetadata(null));

    public static readonly DependencyProperty ReportAnchorIdProperty =
        DependencyProperty.Register(nameof(ReportAnchorId), typeof(string), typeof(ErrorBanner), new PropertyMetadata(null));

    /// <summary>A banner with a fixed message shows while this is true.</summary>
    public bool IsOpen
    {
        get => (bool)GetValue(IsOpenProperty);
        set => SetValue(IsOpenProperty, value);
    }

    /// <summary>The support key quoted with the copied message.</summary>
    public string? ReportKeyText
    {
        get => (string?)GetValue(ReportKeyTextProperty);
        set => SetValue(ReportKeyTextProperty, value);
    }

    /// <summary>Where in the app the failure happened, quoted with the copied message.</summary>
    public string? ReportAnchorId
    {
        get => (string?)GetValue(ReportAnchorIdProperty);
        set => SetValue(ReportAnchorIdProperty, value);
    }

    /// <summary>The banner shows only while there is a message.</summary>
    private void OnMessageChangedPartial(string newValue, string oldValue) => UpdateShown();

    private void UpdateShown()
    {
        var shown = !string.IsNullOrWhiteSpace(Message) && IsOpen;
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
        var text = string.IsNullOrEmpty(Context) ? message : $"{Context}: {message}";
        if (!string.IsNullOrEmpty(ReportKeyText) || !string.IsNullOrEmpty(ReportAnchorId))
            text += $" ({string.Join(" ", new[] { ReportKeyText, ReportAnchorId }.Where(t => !string.IsNullOrEmpty(t)))})";
        package.SetText(text);
        Clipboard.SetContent(package);
        CopyLabel.Text = "Copied";
    }
}
