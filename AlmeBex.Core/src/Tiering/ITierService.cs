using AlmeBex.Licensing.Contracts;

namespace AlmeBex.Core.Tiering;

/// <summary>The tier this install runs at.</summary>
public interface ITierService
{
    Tier CurrentTier { get; }

    event EventHandler<Tier>? TierChanged;

    void SetTier(Tier tier);
}
