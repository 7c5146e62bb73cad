using System.Text.Json.Serialization;

namespace AlmeBex.Licensing.Contracts;

/// <summary>DTO the reader ships to clients. Never carries a Stripe id.</summary>
public sealed record LicenseInfo
{
    /// <summary>No licence: status None, so never valid.</summary>
    public static LicenseInfo Free { get; } = new();

    [JsonPropertyName("family_id")]
    public Guid FamilyId { get; init; }

    [JsonPropertyName("tier")]
    public string? Tier { get; init; }

    [JsonPropertyName("valid_until")]
    public DateTimeOffset? ValidUntil { get; init; }

    [JsonPropertyName("status")]
    public string Status { get; init; } = LicenseStatuses.None;

    [JsonPropertyName("source")]
    public string Source { get; init; } = string.Empty;

    [JsonPropertyName("delete_after")]
    public DateTimeOffset? DeleteAfter { get; init; }

    /// <summary>
    /// This is left out of JSON and recomputed on every read against UtcNow. The same instance can
    /// turn invalid once ValidUntil passes, and a null ValidUntil never expires.
    /// </summary>
    [JsonIgnore]
    public bool IsValid =>
        Status is LicenseStatuses.Active or LicenseStatuses.Manual or LicenseStatuses.Trialing
        && (ValidUntil is null || ValidUntil > DateTimeOffset.UtcNow);

    /// <summary>The tier this licence grants while it is valid; Free otherwise.</summary>
    [JsonIgnore]
    public Contracts.Tier GrantedTier =>
        IsValid && Enum.TryParse<Contracts.Tier>(Tier, true, out var tier) ? tier : Contracts.Tier.Free;
}
