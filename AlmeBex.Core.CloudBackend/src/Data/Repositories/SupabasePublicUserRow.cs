/*
 * Maps rows of the Postgrest "users" table onto typed properties through Table, PrimaryKey and
 * Column attributes, so the Supabase client can query and deserialize them as models.
 */
using System;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using Supabase.Postgrest.Responses;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

[Table("users")]
internal class SupabasePublicUserRow : BaseModel
{
    /// <summary>
    /// The false argument is shouldInsert, so Id is left out of inserted rows and the database
    /// supplies it.
    /// </summary>
    [PrimaryKey("id", false)]
    public Guid Id { get; set; }

    [Column("family_id")]
    public Guid FamilyId { get; set; }

    /// <summary>Null for a reader profile that has no sign-in of its own.</summary>
    [Column("auth_user_id")]
    public Guid? AuthUserId { get; set; }

    [Column("display_name")]
    public string DisplayName { get; set; } = null!;

    /// <summary>
    /// Username defaults to an empty string, while DisplayName and AvatarUrl use null! and stay
    /// null until assigned.
    /// </summary>
    [Column("username")]
    public string Username { get; set; } = "";

    [Column("role")]
    public UserRole Role { get; set; }

    [Column("avatar_url")]
    public string AvatarUrl { get; set; } = null!;

    [Column("created_at")]
    public DateTimeOffset CreatedAt { get; set; }

    [Column("updated_at")]
    public DateTimeOffset UpdatedAt { get; set; }

    [Column("removed_at")]
    public DateTimeOffset? RemovedAt { get; set; }

    [Column("purge_after")]
    public DateTimeOffset? PurgeAfter { get; set; }
}
