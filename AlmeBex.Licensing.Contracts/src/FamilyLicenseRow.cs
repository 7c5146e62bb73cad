using System.Text.Json.Serialization;

namespace AlmeBex.Licensing.Contracts;

/// <summary>
/// One row in the admin family-license listing. Tier/status are family-level,
/// so all members in a family share the same tier + status.
/// </summary>
public sealed record FamilyLicenseRow
{
    [JsonPropertyName("family_id")]               public Guid FamilyId { get; init; }
    [JsonPropertyName("family_name")]             public string FamilyName { get; init; } = null!;
    [JsonPropertyName("fm_email")]                public string FamilyManagerEmail { get; init; } = null!;
    [JsonPropertyName("fm_display_name")]         public string? FamilyManagerName { get; init; }
    [JsonPropertyName("fm_country")]              public string? FamilyManagerCountry { get; init; }

    [JsonPropertyName("tier")]                    public string Tier { get; init; } = null!;
    [JsonPropertyName("valid_until")]             public DateTimeOffset? ValidUntil { get; init; }
    /// <summary>
    /// HasValidLicense uses ordinal, case-sensitive ==, so values must match exactly: tier "pro"
    /// with status "grace" counts as valid, while status "expired" or tier "free" never does.
    /// </summary>
    [JsonPropertyName("status")]                  public string Status { get; init; } = null!;  // active|expired|grace

    [JsonPropertyName("source")]                  public string Source { get; init; } = null!;  // stripe|platform|tester|admin
    [JsonPropertyName("member_count")]            public int MemberCount { get; init; }
    [JsonPropertyName("device_count")]            public int DeviceCount { get; init; }

    [JsonPropertyName("beta")]                    public bool Beta { get; init; }
    [JsonPropertyName("beta_since")]              public DateTimeOffset? BetaSince { get; init; }
    /// <summary>
    /// HasValidLicense below has no setter, so deserialization ignores any incoming value and it is
    /// always recomputed from Tier and Status.
    /// </summary>
    [JsonPropertyName("is_test")]                 public bool IsTest { get; init; }

    /// <summary>True when tier ≠ free and status is active or grace.</summary>
    public bool HasValidLicense => Tier != "free" && (Status == "active" || Status == "grace");
}
