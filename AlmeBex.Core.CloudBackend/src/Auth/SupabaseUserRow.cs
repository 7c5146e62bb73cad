using System.Text.Json.Serialization;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Auth;

/// <summary>
/// Maps directly to the <c>users</c> table row.
/// Having the BaseModel inheritance enables `.Update()` and `.Insert()` methods natively.
/// </summary>
[Table("users")]
internal class SupabaseUserRow : BaseModel
{
    /// <summary>
    /// Row key, distinct from AuthUserId, which links the row to the auth account.
    /// </summary>
    [PrimaryKey("id")] public Guid Id { get; set; }

    [Column("family_id")] public Guid FamilyId { get; set; }

    [Column("auth_user_id")] public Guid AuthUserId { get; set; }

    /// <summary>
    /// Defaults to empty so a new row never carries a null name.
    /// </summary>
    [Column("display_name")] public string DisplayName { get; set; } = string.Empty;

    [Column("role")] public UserRole Role { get; set; }

    /// <summary>
    /// Null when no birth date is stored.
    /// </summary>
    [Column("birth_date")] public DateTime? BirthDate { get; set; }

    /// <summary>
    /// Reserved display identity — the profile picture the account carries. Read only: the picture
    /// comes from the invitation it was accepted through, the operator has no path to it,
    /// and no device sets it.
    /// </summary>
    [Column("avatar_url")] public string? AvatarUrl { get; set; }

    [Column("created_at")] public DateTimeOffset CreatedAt { get; set; }
    [Column("updated_at")] public DateTimeOffset UpdatedAt { get; set; }
    /// <summary>
    /// These two are nullable, so a row without them maps to null rather than a default date.
    /// </summary>
    [Column("removed_at")] public DateTimeOffset? RemovedAt { get; set; }
    [Column("purge_after")] public DateTimeOffset? PurgeAfter { get; set; }

    [Column("is_app_admin")] public bool IsAppAdmin { get; set; }
    [Column("device_cap_exempt")] public bool DeviceCapExempt { get; set; }
}
