/*
 * Holds one access-grant row linking a reader to a teacher and derives its status flags from
 * Status alone. Pending stays pending, active stays active, and every other status collapses to
 * revoked in EffectiveStatus. ExpiresAt and the other dates play no part in these checks.
 */
namespace AlmeBex.Core.CloudBackend.Models;

/// <summary>
/// Mirror of a public.reader_access_grants row.
/// </summary>
public class ReaderAccessGrant
{
    public Guid Id { get; set; }
    public Guid ReaderId { get; set; }
    public Guid? TeacherId { get; set; }
    public string TeacherEmail { get; set; } = null!;
    public ReaderAccessGrantStatus Status { get; set; }
    public ReaderAccessGrantInitiator InitiatedBy { get; set; }
    public Guid? CreatedBy { get; set; }
    public string? CreatedByName { get; set; }
    public Guid? ApprovedBy { get; set; }
    public string? ApprovedByName { get; set; }
    public Guid? RevokedBy { get; set; }
    public string? RevokedByName { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? AcceptedAt { get; set; }
    public DateTimeOffset? RevokedAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }

    public bool IsPending => Status == ReaderAccessGrantStatus.Pending;
    public bool IsActive => Status == ReaderAccessGrantStatus.Active;
    /// <summary>
    /// IsLive simply equals IsActive, so EffectiveStatus maps Active to Active with no further
    /// condition.
    /// </summary>
    public bool IsLive => IsActive;
    public ReaderAccessGrantStatus EffectiveStatus =>
        IsPending ? ReaderAccessGrantStatus.Pending
        : IsLive ? ReaderAccessGrantStatus.Active
        : ReaderAccessGrantStatus.Revoked;
    /// <summary>
    /// True while the row still awaits a response.
    /// </summary>
    public bool IsActionable => IsPending;
}
