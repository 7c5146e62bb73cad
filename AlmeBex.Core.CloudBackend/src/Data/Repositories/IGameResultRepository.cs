using System.Runtime.CompilerServices;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// Per-child trivia-game planting recordings (deploy/migrations/072).
/// Holds one row per game-finish event. Bookend rows in the UI accumulate
/// rather than overwrite — every play is its own KPI point for the family-mix
/// breakdown chip's compare-across-time view, matching the per-child-only
/// surface called out in the revised game-submit spec.
/// Caller context: callers capture per-game timing on the UI thread (per the
/// JavaThread caller contract on <c>Thread.CurrentThread</c>) and assign the
/// resulting GameResult on the same thread before handing off to a background
/// task that awaits <see cref="RecordAsync"/>.
/// </summary>
public interface IGameResultRepository
{
    /// <summary>
    /// Inserts a game-result row for the current user/book. The repository
    /// resolves user_id/family_id from the auth client, so callers don't
    /// have to thread the caller id through.
    /// <param name="durationMs">Wall-clock time spent on the game from when
    /// the deck loads to when the player lands back on the game-over screen,
    /// including any time the child left for the explanation lesson — NOT
    /// study time (that's <paramref name="activeMs"/>). Null on hard exit.</param>
    /// <param name="activeMs">Engaged, non-idle time on the session timeline
    /// (see CloudActiveMs). Null on rows written before the active-time column
    /// shipped (migration 087).</param>
    /// </summary>
    /// <returns>The id of the inserted row on success, null when the caller
    /// isn't signed in or the write fails. Callers that don't need to follow
    /// up can ignore the return.</returns>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<Guid?> RecordAsync(
        Guid bookId,
        int score,
        int maxScore,
        int cardsPlayed,
        double accuracyPct,
        int? durationMs,
        int? sectionIndex = null,
        string detailsJson = null,
        string appVersion = null,
        CancellationToken ct = default);

    /// <summary>
    /// Fetches every game-result row for the given book, optionally narrowed
    /// to a section bucket. RLS scopes to the caller's family
    /// (<c>game_results_read_same_family</c>); a parent's helper-family list
    /// below adapts the read across families. Powers the per-book attempt
    /// history sheet — every play of this book against a bookend is a row.
    /// Pass null sectionIndex for the whole-book trivia, 0..2 for a per-third
    /// bookend. Always returns a (possibly empty) non-null list.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<GameResult>> GetForBookAsync(
        Guid bookId,
        int? sectionIndex = null,
        CancellationToken ct = default);

    /// <summary>
    /// Both filters are nullable; null for userId or bookId widens the query on that dimension.
    /// Unlike flashcard sessions, every play is its own row here, so expect many rows per child and
    /// book. Use GetForBookAsync when the section bucket matters.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<GameResult>> QueryAsync(Guid? userId, Guid? bookId,
        CancellationToken ct = default);

    /// <summary>
    /// Hard-deletes a game-result row. Audit-flagged caller in app code.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeleteAsync(Guid resultId, CancellationToken ct = default);

    /// <summary>
    /// Raised with the row wrapped in RepositoryChangedEventArgs. RecordAsync and DeleteAsync both
    /// change what GetForBookAsync and QueryAsync return, so history views subscribed here should
    /// re-query.
    /// </summary>
    event EventHandler<RepositoryChangedEventArgs<GameResult>> Changed;
}
