namespace AlmeBex.Core.Platforms.Attestation;

/// <summary>How strongly the platform vouches for the device's secure storage.</summary>
public enum AttestationTier
{
    None,
    Basic,
    Strong,
}

public sealed record DeviceAttestation(AttestationTier Tier);
