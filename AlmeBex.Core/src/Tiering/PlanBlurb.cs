namespace AlmeBex.Core.Tiering;

/// <summary>
/// What the account and upgrade screens show: the description key and whether to offer
/// subscription management.
/// </summary>
public readonly record struct PlanBlurb(string DescriptionKey, bool ShowManageSubscription);
