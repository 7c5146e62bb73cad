using System.Runtime.CompilerServices;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// Per-user notification-category mutes. Off-by-default lets us introduce
/// new notification types without auto-spamming users — they only get a
/// new category the first time they unmute it. Mute state is keyed by the
/// category string the dispatcher writes on each notification row (e.g.
/// STORY_APPROVED, BADGE_EARNED).
/// </summary>
public interface INotificationPrefsRepository
{
    /// <summary>
    /// The muted category strings, matched against the category written on each notification row.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlySet<string>> GetMutedAsync(CancellationToken ct = default);

    /// <summary>
    /// The category must match the dispatcher's string exactly (e.g. BADGE_EARNED). muted=false
    /// unmutes it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SetMutedAsync(string category, bool muted, CancellationToken ct = default);
}
