using System.Runtime.CompilerServices;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// Notifications dispatched per user — STORY_APPROVED, MENTION, BADGE_EARNED,
/// etc. Write side is the Edge Function notification-dispatcher, which the
/// Database Webhook on rows in (approval_events, story_comments, badges) calls
/// with the auth service key. Client side is local upsert through the repo for
/// mark-read events and CloudSyncEngine for inserts pulled from other devices.
/// </summary>
public interface INotificationRepository
{
    /// <summary>
    /// The current user's notifications. unreadOnly=true narrows the list to unread rows.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<Notification>> GetForCurrentUserAsync(bool unreadOnly = false, CancellationToken ct = default);

    /// <summary>
    /// The unread total, returned without fetching the rows themselves.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<int> GetUnreadCountAsync(CancellationToken ct = default);

    /// <summary>
    /// Changes read state only. This is separate from MarkOpenedAsync, which stamps opened_at and
    /// stops the reminder burst.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task MarkReadAsync(Guid notificationId, CancellationToken ct = default);

    /// <summary>
    /// Marks every notification of the current user as read. It takes no list of ids.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task MarkAllReadAsync(CancellationToken ct = default);

    /// <summary>
    /// Records that this notification reached the child — the server
    /// stamps opened_at, and the library's reminder burst stops the moment
    /// any alert on this device consumes the row. Idempotent server-side.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task MarkOpenedAsync(Guid notificationId, CancellationToken ct = default);

    /// <summary>Event-pushed: a new notification row landed (e.g. STORY_APPROVED
    /// after parent submits, or MENTION on a comment reply that touches this user).</summary>
    event EventHandler<Notification> Changed;
}
