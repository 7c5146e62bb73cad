/*
 * Carries one contact-list row from snake_case JSON, bringing account, profile, family, license,
 * case, consent, opt-in, device and country fields into one record. Every required member must
 * appear in the payload or deserialization throws. The two JsonIgnore members are never read from
 * or written to JSON. They keep their defaults unless set in an object initializer or a
 * with-expression on the init-only record.
 */
using System.Text.Json.Serialization;

namespace AlmeBex.Licensing.Contracts;

/// <summary>
/// Contact-list row — one per display profile (case contact). Joins the
/// contact's auth.users, reader_profiles, families, and current license_grants.
/// Pre-computed <see cref="CountryDisplay"/> and <see cref="ConsentState"/>
/// derivations follow the same template-side-floodgate convention as
/// <see cref="CrmTicketSummary"/>.
/// </summary>
public sealed record CrmContactRow
{
    /// <summary>
    /// UserId and AuthUserId are separate required ids. Callers must not assume they hold the same
    /// value.
    /// </summary>
    [JsonPropertyName("user_id")]              public required Guid UserId { get; init; }
    [JsonPropertyName("auth_user_id")]         public required Guid AuthUserId { get; init; }
    [JsonPropertyName("email")]                public required string Email { get; init; }
    [JsonPropertyName("display_name")]         public string? DisplayName { get; init; }
    [JsonPropertyName("role")]                 public required string Role { get; init; }
    [JsonPropertyName("is_app_admin")]         public required bool IsAppAdmin { get; init; }
    /// <summary>
    /// FamilyId is neither required nor nullable, so a missing family_id leaves it at the default
    /// Guid instead of failing deserialization.
    /// </summary>
    [JsonPropertyName("family_id")]            public Guid FamilyId { get; init; }
    [JsonPropertyName("family_name")]          public string? FamilyName { get; init; }
    [JsonPropertyName("created_at")]           public required DateTimeOffset CreatedAt { get; init; }
    [JsonPropertyName("last_sign_in_at")]      public DateTimeOffset? LastSignInAt { get; init; }
    /// <summary>
    /// Every license column is nullable here, unlike the required members of CrmContactLicense, so
    /// a contact with no license grant still deserializes, with these members left null.
    /// </summary>
    [JsonPropertyName("tier")]                 public string? Tier { get; init; }
    [JsonPropertyName("license_status")]       public string? LicenseStatus { get; init; }
    [JsonPropertyName("subscription_status")]  public string? SubscriptionStatus { get; init; }
    [JsonPropertyName("valid_until")]          public DateTimeOffset? ValidUntil { get; init; }
    [JsonPropertyName("trial_end")]            public DateTimeOffset? TrialEnd { get; init; }
    [JsonPropertyName("license_source")]       public string? LicenseSource { get; init; }
    /// <summary>
    /// Required counts such as OpenCases must be present. A null or missing value is an error, not
    /// zero.
    /// </summary>
    [JsonPropertyName("open_cases")]           public required int OpenCases { get; init; }
    [JsonPropertyName("last_case_at")]         public DateTimeOffset? LastCaseAt { get; init; }
    [JsonPropertyName("birth_date")]           public DateOnly? BirthDate { get; init; }
    [JsonPropertyName("is_self")]              public required bool IsSelf { get; init; }
    /// <summary>
    /// MarketingConsent is not required, so an absent value reads as false and cannot be told apart
    /// from an explicit false.
    /// </summary>
    [JsonPropertyName("marketing_consent")]    public bool MarketingConsent { get; init; }
    [JsonPropertyName("marketing_consent_updated_at")]
    public DateTimeOffset? MarketingConsentUpdatedAt { get; init; }
    [JsonPropertyName("optin_request_count")]  public required int OptinRequestCount { get; init; }
    [JsonPropertyName("optin_pending_at")]     public DateTimeOffset? OptinPendingAt { get; init; }
    [JsonPropertyName("optin_last_requested_at")]
    public DateTimeOffset? OptinLastRequestedAt { get; init; }
    /// <summary>
    /// OptinEligible is required and sent as its own column, separate from the request count and
    /// timestamps.
    /// </summary>
    [JsonPropertyName("optin_eligible")]       public required bool OptinEligible { get; init; }
    [JsonPropertyName("device_cap_exempt")]    public required bool DeviceCapExempt { get; init; }
    [JsonPropertyName("device_count")]         public required int DeviceCount { get; init; }
    /// <summary>Reader's stated ship-to country (ISO 3166-1 alpha-2). Null = not collected at sign-up.</summary>
    [JsonPropertyName("billing_country")]      public string? BillingCountry { get; init; }
    /// <summary>Parent household's stated ship-to country (mirror of reader_profiles.billing_country, set atomically with it).</summary>
    [JsonPropertyName("family_billing_country")]
    public string? FamilyBillingCountry { get; init; }
    /// <summary>Soft-flag mirror of public.profiles.is_test (migration 00000000000029). Toggled from this side's detail page.</summary>
    [JsonPropertyName("is_test")]              public required bool IsTest { get; init; }

    /// <summary>
    /// Unless it is assigned, the tuple defaults to a null Name and an IsEu of false.
    /// </summary>
    [JsonIgnore]
    public (string Name, bool IsEu) CountryDisplay { get; init; }

    /// <summary>
    /// Unless it is assigned, this holds the MarketingConsentDisplayState member whose value is
    /// zero.
    /// </summary>
    [JsonIgnore]
    public MarketingConsentDisplayState ConsentState { get; init; }
}
