using System.Runtime.CompilerServices;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// Per-child achievement badges. Awarded by MilestoneDetector when a
/// tracked feature's first-ever session lands. The unique constraint on
/// (source_user_id, badge_type) means replays are ignored — the first
/// award for each type is the only one that lands.
/// </summary>
public interface IBadgeRepository
{
    /// <summary>
    /// Lists the badges already awarded to userId. Don't use this to decide whether to notify;
    /// TryAwardAsync's return value already says whether an award was new.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<Badge>> GetForUserAsync(Guid userId, CancellationToken ct = default);

    /// <summary>
    /// Inserts the badge if (userId, badgeType) doesn't already exist.
    /// Returns true when this call actually wrote the row (i.e. the badge
    /// is new for this user). Callers gate push-notification side effects
    /// on the return value rather than re-fetching to check existence.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<bool> TryAwardAsync(Guid userId, string badgeType, Guid? sessionId, CancellationToken ct = default);
}
