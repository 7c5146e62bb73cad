/*
 * Maps one row of the ai_processing_consent table, keyed by family id. It records whether AI
 * processing is granted, under which consent version, and when consent was granted or withdrawn.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
namespace AlmeBex.Core.CloudBackend.Data.Repositories;
[Table("ai_processing_consent")]
internal class SupabaseAiConsentRow : BaseModel
{
    [PrimaryKey("family_id", false)]
    public Guid FamilyId { get; set; }
    [Column("granted")]
    public bool Granted { get; set; }
    [Column("consent_version")]
    public string ConsentVersion { get; set; } = "";
    [Column("granted_at")]
    public DateTimeOffset? GrantedAt { get; set; }
    [Column("withdrawn_at")]
    public DateTimeOffset? WithdrawnAt { get; set; }
}
