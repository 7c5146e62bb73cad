using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.License;

namespace AlmeBex.Core.Subscription;

/// <summary>The family's current plan, read without a network call.</summary>
public interface ISubscriptionService
{
    /// <summary>Null while the family holds no valid licence.</summary>
    SubscriptionPlan? GetCurrent();
}

public sealed record SubscriptionPlan(string DisplayName);

/// <summary>The plan of the family's licence as last saved on this device.</summary>
public sealed class CachedLicenceSubscriptionService(ILicenseCache cache, ICurrentFamilyContext family) : ISubscriptionService
{
    public SubscriptionPlan? GetCurrent() =>
        cache.LoadEvenIfExpired(family.Uid) is { IsValid: true, Tier: { } tier } ? new(tier) : null;
}
