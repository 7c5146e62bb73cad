namespace AlmeBex.Core.Tiering;

/// <summary>
/// Resolves feature gates from the current tier.
/// </summary>
public class DefaultFeatureGate : IFeatureGate
{
    /// <summary>
    /// Holds the tier service it is given; the gate stores no tier value itself.
    /// </summary>
    readonly ITierService tiers;

    public DefaultFeatureGate(ITierService tier) => tiers = tier;
}
