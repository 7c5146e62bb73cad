using AlmeBex.Core.Data;

namespace AlmeBex.Core.CloudBackend.Data;

/// <summary>
/// Store-and-forward primitives for offline writes.
///
/// Queued offline writes replay with <c>upsert: false</c>. When the device drops
/// after the server has committed, the replay must NOT be taken as a failure:
/// this helper classifies the rejection and reconciles - exactly as the local
/// repositories already do for their idempotent writes.
/// </summary>
/// <remarks>
/// This is deliberately separate from the offline path of <c>RepositoryBase.InsertAsync</c>.
/// That path serves writers that MUST be queued offline (uploads, consent, device
/// metadata) - it never reports an offline failure as success, because inventing a
/// result would orphan the pending-sync copy. Folding queued writes in there would be wrong;
/// this helper exists for replays that already HAVE a queued copy.
/// </remarks>
public static class IdempotentInsert
{
    /// <summary>
    /// Postgres SQLSTATE for unique_violation. Only this exact string, on a
    /// ConstraintViolationException, marks an insert as a replay of a row the server already holds.
    /// </summary>
    public const string UniqueViolation = "23505";

    /// <summary>
    /// The exception passed in is depth 0, so at most nine exceptions in a chain are inspected:
    /// depths 0 through 8.
    /// </summary>
    private const int MaxDepth = 8;

    /// <summary>
    /// Maps an insert onto a unique index so a replayed write reports
    /// <see cref="IdempotentInsertOutcome.AlreadyExisted"/> instead of an error.
    /// </summary>
    public static async Task<(T Row, IdempotentInsertOutcome Outcome)> ExecuteAsync<T>(
        Func<Task<T>> insert, Func<Task<T>> findExisting, CancellationToken ct) where T : class
    {
        // This is an async method, so a null delegate faults the returned task rather than
        // throwing at the call site, and the error appears only when the task is awaited.
        if (insert == null) throw new ArgumentNullException(nameof(insert));
        if (findExisting == null) throw new ArgumentNullException(nameof(findExisting));

        // A conflict here is the server-authoritative variant: the unique index
        // exists.
        try { return (await insert().ConfigureAwait(false), IdempotentInsertOutcome.Inserted); }
        catch (Exception ex) when (IsUniqueViolation(ex))
        {
            // The looked-up row is returned as-is with AlreadyExisted, null included.
            // ClaimExistingAsync is the variant that refuses a null.
            return (await findExisting().ConfigureAwait(false), IdempotentInsertOutcome.AlreadyExisted);
        }
    }

    /// <summary>
    /// Runs <paramref name="insert"/>, and on a unique violation recovers the existing
    /// row via <paramref name="findExisting"/> so the call still returns the row rather
    /// than an error. This is the common case: a create that turned out to be a replay
    /// of work the server already holds.
    /// </summary>
    public static async Task<T> ClaimExistingAsync<T>(Func<Task<T>> insert, Func<Task<T>> findExisting)
        where T : class
    {
        // As in ExecuteAsync, these argument errors land on the returned task, not at the call.
        if (insert == null) throw new ArgumentNullException(nameof(insert));
        if (findExisting == null) throw new ArgumentNullException(nameof(findExisting));

        // Only a unique violation somewhere in the inner chain is caught. Any other failure of
        // insert propagates unchanged, and so does any exception thrown by findExisting.
        try { return await insert().ConfigureAwait(false); }
        catch (Exception ex) when (IsUniqueViolation(ex))
        {
            // A conflict that returns nothing is not a crash. It can only arise if the row vanished
            // between the insert and the lookup (a racing delete), and the caller's contract is to
            // get the row back - so say that, rather than throwing a NullReferenceException far from
            // the cause. Callers are handed a row they treat as real (a new book id, a trashed
            // section's identity), so null here would surface much later and look unrelated.
            return (await findExisting().ConfigureAwait(false)) ?? throw new InvalidOperationException(
                "An insert hit a unique violation, but the conflicting row could not be found. " +
                "The row may have been deleted concurrently; there is nothing to return.", ex);
        }
    }

    /// <summary>
    /// Follows InnerException only, so an AggregateException's inner exceptions after its first are
    /// never visited.
    /// </summary>
    private static bool IsUniqueViolation(Exception? ex, int depth = 0)
    {
        if (ex is null) return false;

        // A provider wrapper can hide the server's code, so walk the inner-exception chain,
        // with a depth limit against an overly long chain.
        if (ex is ConstraintViolationException cve && cve.Code == UniqueViolation) return true;
        // The limit is tested after the match, so the exception at depth 8 is still checked before
        // the walk gives up.
        if (depth >= MaxDepth) return false;

        // A null InnerException ends the walk with false on the next call.
        return IsUniqueViolation(ex.InnerException, depth + 1);
    }
}
