namespace AlmeBex.Core.Subscription;

/// <summary>Timing rules for the app's subscription and marketing prompts.</summary>
public static class PricingPolicy
{
    /// <summary>How long "Not now" on the marketing-consent prompt keeps it away.</summary>
    public static readonly TimeSpan MarketingPromptSnoozeSpan = TimeSpan.FromDays(30);
}
