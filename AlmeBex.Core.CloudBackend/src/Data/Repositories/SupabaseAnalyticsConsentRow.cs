/*
 * Maps the analytics consent columns of a family_settings row, keyed by family id: the consent
 * flag, when it was set, and the id of the user who set it.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
namespace AlmeBex.Core.CloudBackend.Data.Repositories;
[Table("family_settings")]
internal class SupabaseAnalyticsConsentRow : BaseModel
{
    [PrimaryKey("family_id", false)]
    public Guid FamilyId { get; set; }
    [Column("analytics_consent")]
    public bool AnalyticsConsent { get; set; }
    [Column("analytics_consent_at")]
    public DateTimeOffset? AnalyticsConsentAt { get; set; }
    [Column("analytics_consent_by")]
    public Guid? AnalyticsConsentBy { get; set; }
}
