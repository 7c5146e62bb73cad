using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.LocalMirror;

/// <summary>
/// Local cache for the client path, with its sync queue. Never the authority.
/// </summary>
public interface ILocalMirror
{
    bool IsEnabled { get; }

    /// <summary>
    /// Call this before any other member so the local store exists.
    /// </summary>
    Task EnsureCreatedAsync(CancellationToken ct = default);

    Task UpsertUserAsync(User user, CancellationToken ct = default);

    /// <summary>
    /// Keyed by auth.users.id, not app_user.id. Returns null when that user is not cached.
    /// </summary>
    Task<User?> GetUserByAuthIdAsync(Guid authUserId, CancellationToken ct = default);

    /// <summary>
    /// Removes the user row for <paramref name="authUserId"/> from this mirror.
    /// Idempotent: a row already gone, or never cached, is a no-op.
    /// </summary>
    Task DeleteUserByAuthIdAsync(Guid authUserId, CancellationToken ct = default);

    /// <summary>
    /// Replaces this mirror's own books for the given family: deletes every row for that
    /// family absent from <paramref name="books"/>, then upserts every
    /// <paramref name="books"/> row by primary key.
    /// </summary>
    Task ReplaceFamilyBooksAsync(Guid familyId, IReadOnlyList<Book> books,
        CancellationToken ct = default);

    /// <summary>
    /// Reads only this local copy, which can lag the server since the mirror is never the
    /// authority.
    /// </summary>
    Task<IReadOnlyList<Book>> GetFamilyBooksAsync(Guid familyId, CancellationToken ct = default);

    Task<Book?> GetBookAsync(Guid bookId, CancellationToken ct = default);

    /// <summary>
    /// Replaces one book's mirrored pages wholesale: deletes every previously cached
    /// page for <paramref name="bookId"/> not present in <paramref name="pages"/>, then
    /// upserts each row by its <c>(bookid, pagenumber)</c> key.
    /// </summary>
    Task ReplaceBookPagesAsync(Guid bookId, IReadOnlyList<Page> pages,
        CancellationToken ct = default);

    Task<IReadOnlyList<Page>> GetBookPagesAsync(Guid bookId, CancellationToken ct = default);

    /// <summary>
    /// Deletes every cached book page whose book this mirror no longer holds.
    /// Returns the number of rows deleted.
    /// </summary>
    Task<int> DeleteOrphanPagesAsync(CancellationToken ct = default);

    /// <summary>
    /// Upsert, so re-sending an already mirrored session updates it rather than adding a duplicate.
    /// </summary>
    Task UpsertSessionsAsync(IReadOnlyList<ReadingSession> sessions, CancellationToken ct = default);

    Task UpsertSessionAsync(ReadingSession session, CancellationToken ct = default);

    Task<ReadingSession?> GetSessionAsync(Guid sessionId, CancellationToken ct = default);

    Task<IReadOnlyList<ReadingSession>> GetSessionsForUserAsync(Guid userId,
        DateTimeOffset? from, DateTimeOffset? to, CancellationToken ct = default);

    Task<IReadOnlyList<ReadingSession>> GetAllSessionsAsync(DateTimeOffset? from,
        DateTimeOffset? to, CancellationToken ct = default);

    Task DeleteSessionAsync(Guid sessionId, CancellationToken ct = default);

    Task<int> DeleteSessionsAsync(IReadOnlyCollection<Guid> sessionIds,
        CancellationToken ct = default);

    Task UpsertAnalysisAsync(Analysis analysis, CancellationToken ct = default);

    /// <summary>
    /// Keyed by session id, so there is at most one analysis per session here.
    /// </summary>
    Task<Analysis?> GetAnalysisAsync(Guid sessionId, CancellationToken ct = default);

    /// <summary>
    /// A session with no cached analysis has no key in the result, so look ids up with TryGetValue.
    /// </summary>
    Task<IReadOnlyDictionary<Guid, Analysis>> GetAnalysesForSessionsAsync(
        IReadOnlyCollection<Guid> sessionIds, CancellationToken ct = default);

    // --- sync queue ---

    /// <summary>
    /// Enqueues a server call. Every enqueue site calls here.
    /// </summary>
    Task EnqueueAsync(SyncQueueEntry entry, CancellationToken ct = default);

    /// <summary>
    /// A null entityType returns the whole queue.
    /// </summary>
    Task<IReadOnlyList<SyncQueueEntry>> GetQueueAsync(string? entityType = null,
        CancellationToken ct = default);

    /// <summary>
    /// The row stays queued after this; only DeleteQueueEntryAsync removes it.
    /// </summary>
    Task UpdateQueueEntryAsync(SyncQueueEntry entry, CancellationToken ct = default);

    /// <summary>
    /// Permanently drops a queue row.
    /// </summary>
    Task DeleteQueueEntryAsync(Guid entryId, CancellationToken ct = default);
}
