using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace AlmeBex.Controls;

/// <summary>
/// A small UserControl that pairs a copy button with a subtle label that swaps to a
/// confirmation text for two seconds after each successful copy, so the user can lift
/// a card's content onto the clipboard with a single tap.
/// </summary>
public sealed partial class CopyTextButton : UserControl
{
    /// <summary>The text to place on the clipboard. May change at any time.</summary>
    public static readonly DependencyProperty CopyTextProperty =
        DependencyProperty.Register(
            nameof(CopyText),
            typeof(string),
            typeof(CopyTextButton),
            new PropertyMetadata(null, OnCopyTextChanged));

    /// <summary>
    /// True when <see cref="CopyText"/> contains markdown source; false when it is
    /// plain text.
    /// </summary>
    public static readonly DependencyProperty IsMarkdownProperty =
        DependencyProperty.Register(
            nameof(IsMarkdown),
            typeof(bool),
            typeof(CopyTextButton),
            new PropertyMetadata(true));

    /// <summary>
    /// The localisation key whose value is displayed in the label. Defaults to
    /// <c>Copy/Label</c>.
    /// </summary>
    public static readonly DependencyProperty LabelKeyProperty =
        DependencyProperty.Register(
            nameof(LabelKey),
            typeof(string),
            typeof(CopyTextButton),
            new PropertyMetadata("Copy/Label", OnLabelKeyChanged));

    public string CopyText
    {
        get => (string) GetValue(CopyTextProperty);
        set => SetValue(CopyTextProperty, value);
    }

    public bool IsMarkdown
    {
        get => (bool) GetValue(IsMarkdownProperty);
        set => SetValue(IsMarkdownProperty, value);
    }

    public string LabelKey
    {
        get => (string) GetValue(LabelKeyProperty);
        set => SetValue(LabelKeyProperty, value);
    }

    private const int ConfirmationMilliseconds = 2000;

    public CopyTextButton()
    {
        InitializeComponent();
        ShowRestingLabel();
    }

    private static void OnCopyTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) { }

    private static void OnLabelKeyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((CopyTextButton) d).ShowRestingLabel();

    /// <summary>
    /// Named parts are null until InitializeComponent has run. A LabelKey change before that is
    /// skipped here and picked up by the constructor's call.
    /// </summary>
    private void ShowRestingLabel()
    {
        if (CopyLabel != null)
        {
            CopyLabel.Text = AlmeBex.Core.Services.UserSettings.T(LabelKey);
        }

        if (CopyAction != null)
        {
            ToolTipService.SetToolTip(CopyAction, AlmeBex.Core.Services.UserSettings.T(LabelKey));

            // The accessible name and help text use fixed keys. Unlike the visible label and
            // tooltip, they ignore LabelKey.
            AutomationProperties.SetName(CopyAction,
                AlmeBex.Core.Services.UserSettings.T("Copy/Accessibility"));
            AutomationProperties.SetHelpText(CopyAction,
                AlmeBex.Core.Services.UserSettings.T("Copy/Accessibility/HelpText"));
        }
    }

    /// <summary>
    /// Counts successful copies. Each click keeps its own number as a token for resetting the
    /// label.
    /// </summary>
    private int _copies;

    /// <summary>
    /// This is an async void handler, so every exception is caught inside it rather than left to
    /// escape to the dispatcher.
    /// </summary>
    private async void OnCopyClick(object sender, RoutedEventArgs e)
    {
        try
        {
            await AlmeBex.Core.Services.CopyService.CopyTextAsync(CopyText, IsMarkdown);

            // Only the most recent click's confirmation is allowed to reset the label,
            // so a second click during confirmation doesn't get clobbered by the first.
            var copyId = Interlocked.Increment(ref _copies);

            CopyLabel.Text = AlmeBex.Core.Services.UserSettings.T("Common/Copied");

            await Task.Delay(ConfirmationMilliseconds);

            // Example: clicks at 0 s and 1 s get ids 1 and 2. At 2 s the first sees 1 ≠ 2 and
            // leaves the label alone; the second resets it at 3 s.
            if (copyId == _copies)
            {
                ShowRestingLabel();
            }
        }
        catch (Exception ex)
        {
            // The report is not awaited, so the handler ends without waiting on diagnostics.
            _ = AlmeBex.Core.Telemetry.DiagnosticsService.ReportExceptionAsync(ex);
        }
    }
}
