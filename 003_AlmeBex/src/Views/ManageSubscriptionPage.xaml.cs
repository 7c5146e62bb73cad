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
    }
}
