using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace AlmeBex.Core.CloudBackend.Marketing;

/// <summary>The user's marketing-email consent as stored; all null when it can't be read.</summary>
public sealed record MarketingConsentState(
    bool? Consent,
    DateTimeOffset? ConsentAt,
    string? ConsentMethod,
    string? ConsentVersion,
    DateTimeOffset? LastChangedAt);

/// <summary>One row of <c>marketing_consent</c>, keyed by the auth user.</summary>
[Table("marketing_consent")]
internal sealed class MarketingConsentRow : BaseModel
{
    /// <summary>The consent text version this client records with a change.</summary>
    public const string CurrentVersion = "1";

    [PrimaryKey("auth_user_id", true)] public Guid AuthUserId { get; set; }
    [Column("consent")] public bool Consent { get; set; }
    [Column("consent_at")] public DateTimeOffset? ConsentAt { get; set; }
    [Column("consent_method")] public string? ConsentMethod { get; set; }
    [Column("consent_version")] public string? ConsentVersion { get; set; }
    [Column("last_changed_at")] public DateTimeOffset? LastChangedAt { get; set; }

    public static MarketingConsentRow NewForBootstrap(Guid authUserId, bool consent) =>
        new() { AuthUserId = authUserId, Consent = consent, ConsentMethod = "bootstrap", LastChangedAt = DateTimeOffset.UtcNow };
}
