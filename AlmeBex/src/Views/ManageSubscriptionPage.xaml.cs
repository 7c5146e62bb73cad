/*
 * Provides a subscription page that only loads its XAML, and a static helper that shows a
 * marketing opt-in dialog when needed and returns how it ended. The helper first checks the
 * account's saved answer, then the snooze setting, and only after both shows the dialog. It sends
 * a Yes or No answer to the consent service, and it snoozes the prompt only when no answer is
 * given.
 */
namespace AlmeBex.Views
{
    public sealed partial class ManageSubscriptionPage : global::Microsoft.UI.Xaml.Controls.Page
    {
        public ManageSubscriptionPage()
        {
            this.InitializeComponent();
        }
    }

    public static class MarketingConsentPrompt
    {
        /// <summary>
        /// Failed is separate from Later, so callers can tell an error from a deferral.
        /// </summary>
        public enum Result
        {
            Later,
            Answered,
            Failed,
        }

        /// <summary>
        /// The informed marketing opt-in, shown while the account hasn't answered and the prompt
        /// isn't snoozed. "Not now" snoozes it.
        /// </summary>
        public static async global::System.Threading.Tasks.Task<Result> MaybeShowAsync(
            global::Microsoft.UI.Xaml.XamlRoot xamlRoot,
            global::Microsoft.Extensions.Logging.ILogger logger,
            global::AlmeBex.Core.CloudBackend.Marketing.IMarketingConsentService consent,
            global::AlmeBex.Core.CloudBackend.Marketing.MarketingConsentState state)
        {
            // GetService returns null when no prompt settings are registered, so the snooze check
            // and the Snooze call are skipped and the dialog can appear on every call.
            var prompts = global::Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions
                .GetService<global::AlmeBex.Services.IMarketingPromptSettings>(App.Services);
            // A recorded answer wins over the snooze state.
            if (state.Consent is not null)
                return Result.Answered;
            if (prompts?.IsSnoozed == true)
                return Result.Later;

            var dialog = new global::Microsoft.UI.Xaml.Controls.ContentDialog
            {
                Title = "News from AlmeBex",
                Content = "May we email you now and then about new features and offers? You can change this at any time in Settings.",
                PrimaryButtonText = "Yes, please",
                SecondaryButtonText = "No, thanks",
                CloseButtonText = "Not now",
                XamlRoot = xamlRoot,
            };
            var choice = await dialog.ShowAsync();
            // None comes from the close button ("Not now") and from any dismissal that presses
            // neither choice button.
            if (choice == global::Microsoft.UI.Xaml.Controls.ContentDialogResult.None)
            {
                prompts?.Snooze();
                return Result.Later;
            }

            try
            {
                // Primary ("Yes, please") sends true and Secondary ("No, thanks") sends false.
                await consent.ChangeConsentAsync(choice == global::Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary);
                return Result.Answered;
            }
            catch (global::System.Exception ex)
            {
                // The error is logged and not rethrown, and no snooze is set, so a later call with
                // the same state shows the dialog again.
                global::Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(logger, ex, "Marketing consent could not be recorded");
                return Result.Failed;
            }
        }
    }
}
