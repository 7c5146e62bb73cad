namespace AlmeBex.Core.CloudBackend.Models;

/// <summary>
/// One row from <c>list_reader_teacher_links</c> — the reader's side of
/// a reader_access_grants link, across every teacher, with
/// <see cref="EffectiveStatus"/> carrying the three-bucket status logic.
/// </summary>
public sealed class ReaderTeacherLink
{
    public Guid GrantId { get; init; }
    public Guid ReaderId { get; init; }
    public string? Caption { get; init; }
    public Guid? TeacherId { get; init; }
    public string TeacherEmail { get; init; } = null!;
    public string DisplayName { get; init; } = null!;
    public ReaderAccessGrantStatus Status { get; init; }
    public ReaderAccessGrantInitiator InitiatedBy { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? AcceptedAt { get; init; }
    public DateTimeOffset ExpiresAt { get; init; }
    /// <summary>
    /// Always false for any status other than Active.
    /// </summary>
    public bool IsPaused { get => Status == ReaderAccessGrantStatus.Active && !IsEligible; }
    /// <summary>
    /// Defaults to false when not set at init, so an Active row then reads as paused.
    /// </summary>
    public bool IsEligible { get; init; }

    /// <summary>
    /// A paused Active row reports Revoked, which also makes IsActive false; every status other
    /// than Pending or Active maps to Revoked.
    /// </summary>
    public ReaderAccessGrantStatus EffectiveStatus => Status switch
    {
        ReaderAccessGrantStatus.Pending => ReaderAccessGrantStatus.Pending,
        ReaderAccessGrantStatus.Active => IsPaused
            ? ReaderAccessGrantStatus.Revoked 
            : ReaderAccessGrantStatus.Active,
        _ => ReaderAccessGrantStatus.Revoked,
    };

    /// <summary>Live = currently grants access (accepted, not paused).</summary>
    public bool IsActive => EffectiveStatus == ReaderAccessGrantStatus.Active;

    /// <summary>Whether the reader can act on this row now.</summary>
    public bool IsActionable => Status == ReaderAccessGrantStatus.Pending;

    /// <summary>The effective status at <paramref name="now"/>: a pending request past its expiry counts as ended.</summary>
    public ReaderAccessGrantStatus Effective(DateTimeOffset now) =>
        EffectiveStatus == ReaderAccessGrantStatus.Pending && ExpiresAt != default && ExpiresAt <= now
            ? ReaderAccessGrantStatus.Revoked
            : EffectiveStatus;

    /// <summary>A teacher's pending request, which the reader approves or declines.</summary>
    public bool CanApprove => IsActionable && InitiatedBy == ReaderAccessGrantInitiator.Teacher;
    public bool CanDecline => CanApprove;

    /// <summary>The reader's own pending request, which the reader may take back.</summary>
    public bool CanWithdraw => IsActionable && InitiatedBy == ReaderAccessGrantInitiator.Family;

    /// <summary>An accepted link, which the reader may end.</summary>
    public bool CanRevoke => Status == ReaderAccessGrantStatus.Active;

    public string StatusText(ReaderAccessGrantStatus effective) => effective switch
    {
        ReaderAccessGrantStatus.Pending => InitiatedBy == ReaderAccessGrantInitiator.Teacher ? "Asked to follow your reading" : "Request sent",
        ReaderAccessGrantStatus.Active => "Connected",
        _ => IsPaused ? "Paused" : "Ended",
    };

    /// <summary>Empty when there is nothing to add under the status.</summary>
    public string StatusDetail(ReaderAccessGrantStatus effective) => effective switch
    {
        ReaderAccessGrantStatus.Pending when ExpiresAt != default => $"Expires {ExpiresAt.ToLocalTime():d MMM yyyy}",
        ReaderAccessGrantStatus.Revoked when IsPaused => "The teacher's account can't read shared work at the moment.",
        _ => string.Empty,
    };
}

/// <summary>
/// A reader granted to a teacher — one <c>list_teacher_grants</c> row, i.e.
/// one <c>reader_access_grants</c> row seen from the teacher's side.
/// </summary>
public sealed class GrantedReader
{
    public Guid ReaderId { get; init; }
    public string DisplayName { get; init; } = null!;
    public Guid GrantId { get; init; }
    public DateTimeOffset? AcceptedAt { get; init; }
    public string? Caption { get; init; }
    public Guid TeacherId { get; init; }
    public string? ReaderEmail { get; init; }
    /// <summary>How many grants this teacher holds for the reader, and how many of them are active.</summary>
    public int GrantCount { get; init; }
    public int ApprovedGrantCount { get; init; }
    public ReaderAccessGrantStatus EffectiveStatus { get; init; }
}
