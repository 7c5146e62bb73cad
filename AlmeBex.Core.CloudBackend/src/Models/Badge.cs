/*
 * Maps a row of the badges table for the Supabase Postgrest client; SessionId is nullable, so a
 * badge can be stored without a linked session.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace AlmeBex.Core.CloudBackend.Models;

/// <summary>One row of public.badges.</summary>
[Table("badges")]
public class Badge : BaseModel
{
    [PrimaryKey("id")]
    public Guid Id { get; set; }

    [Column("user_id")]
    public Guid UserId { get; set; }

    [Column("badge_type")]
    public string BadgeType { get; set; } = null!;

    [Column("earned_at")]
    public DateTimeOffset EarnedAt { get; set; }

    [Column("session_id")]
    public Guid? SessionId { get; set; }
}
