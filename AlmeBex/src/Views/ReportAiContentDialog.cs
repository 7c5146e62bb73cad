/*
 * Builds and shows a modal form for reporting AI-generated text: the user picks one of three
 * reasons, may add a note, and submits it through the report service. The primary-button handler
 * checks the choice and holds the dialog open while the submission runs on a background task. A
 * missing reason or a failed send keeps the form open with an inline error. Two captured locals,
 * the returned reference and a submitted flag, carry the outcome out of the handler. After the
 * form closes, a second dialog shows the reference if one came back, and the method returns
 * whether the submission succeeded.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using AlmeBex.Core.CloudBackend.Moderation;
using AlmeBex.Localization;

namespace AlmeBex.Views;

public static class ReportAiContentDialog
{
    /// <summary>
    /// The note length limit is enforced only by the TextBox's MaxLength; the text is not checked
    /// again before sending.
    /// </summary>
    private const int MaxNoteLength = 2000;

    public static async Task<bool> ShowAsync(
        IAiContentReportService service,
        AiReportSurface surface,
        string? reportedText,
        IReadOnlyList<AiReportContextTurn>? context,
        XamlRoot xamlRoot)
    {
        // Only the click handler sets these, so a cancelled form leaves them at their defaults,
        // returns false and shows no confirmation.
        string? reference = null;
        var submitted = false;

        var reasons = new RadioButtons
        {
            MaxColumns = 2,
            Margin = new Thickness(0, 0, 0, 12),
        };
        // Each option's Tag holds the enum name as text so the handler can parse it back with
        // Enum.TryParse; Unknown is never offered as a choice.
        reasons.Items.Add(new RadioButton { Tag = AiReportReason.Inaccurate.ToString(), Content = Strings.AiReportReasonInaccurate });
        reasons.Items.Add(new RadioButton { Tag = AiReportReason.HarmfulOrUnsafe.ToString(), Content = Strings.AiReportReasonHarmfulOrUnsafe });
        reasons.Items.Add(new RadioButton { Tag = AiReportReason.Other.ToString(), Content = Strings.AiReportReasonOther });

        var note = new TextBox
        {
            PlaceholderText = Strings.AiReportNotePlaceholder,
            MaxLength = MaxNoteLength,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 90,
        };

        // Hidden until validation or sending fails; the same block shows whichever message
        // applies.
        var error = new TextBlock
        {
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                Microsoft.UI.Colors.IndianRed),
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
        };

        var dialog = new ContentDialog
        {
            Title = Strings.AiReportTitle,
            PrimaryButtonText = Strings.SubmitButton,
            CloseButtonText = Strings.CancelButton,
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = xamlRoot,
            Content = new StackPanel
            {
                Width = 460,
                Spacing = 8,
                Children =
                {
                    new TextBlock { Text = Strings.AiReportBody, TextWrapping = TextWrapping.Wrap },
                    reasons,
                    note,
                    new TextBlock
                    {
                        Text = Strings.AiReportPrivacyHint,
                        Opacity = 0.72,
                        FontSize = 12,
                        TextWrapping = TextWrapping.Wrap,
                    },
                    error,
                },
            },
        };

        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // Rejects no selection, a non-string tag and the Unknown value; setting Cancel keeps
            // the dialog open so the user can pick again.
            if (reasons.SelectedItem is not RadioButton { Tag: string tag } ||
                !Enum.TryParse<AiReportReason>(tag, out var reason) ||
                reason == AiReportReason.Unknown)
            {
                args.Cancel = true;
                error.Text = Strings.AiReportPickReason;
                error.Visibility = Visibility.Visible;
                return;
            }

            // A blank or whitespace-only note is sent as null rather than an empty string; any
            // other note is trimmed first.
            var noteText = string.IsNullOrWhiteSpace(note.Text) ? null : note.Text.Trim();
            var appVersion = Strings.AppVersion;
            var platform = "windows";
            var uiLanguage = System.Globalization.CultureInfo.CurrentUICulture.Name;

            // The deferral makes the dialog wait for the async submission before closing, and
            // disabling the button blocks a second submission while it runs.
            var deferral = args.GetDeferral();
            dialog.IsPrimaryButtonEnabled = false;
            try
            {
                // Null text and null context are sent as an empty string and an empty list, and
                // conversationId is always null from this dialog.
                reference = await Task.Run(() => service.SubmitAsync(
                    surface,
                    reason,
                    reportedText: reportedText ?? "",
                    note: noteText,
                    conversationId: null,
                    context: context ?? [],
                    appVersion,
                    platform,
                    uiLanguage));
                submitted = true;
            }
            catch (Exception)
            {
                // Any exception keeps the form open with a send-failure message and leaves
                // submitted false, so a later cancel still returns false.
                args.Cancel = true;
                error.Text = Strings.AiReportSendFailed;
                error.Visibility = Visibility.Visible;
            }
            finally
            {
                // Runs on success and on failure: it re-enables the button for a retry and
                // releases the deferral, after which the dialog closes or stays open according to
                // args.Cancel.
                dialog.IsPrimaryButtonEnabled = true;
                deferral.Complete();
            }
        };

        await dialog.ShowAsync();

        // If the service returned a null reference, the report still counts as submitted but no
        // confirmation is shown.
        if (submitted && reference is not null)
        {
            await new ContentDialog
            {
                Title = Strings.AiReportSubmittedTitle,
                Content = $"{Strings.AiReportSubmittedBody}\n\n{Strings.AiReportReferencePrefix} {reference}",
                PrimaryButtonText = Strings.OkButton,
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = xamlRoot,
            }.ShowAsync();
        }

        return submitted;
    }
}
