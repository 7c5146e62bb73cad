using System.Runtime.CompilerServices;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// Persistence for the listening module — one row per solved listening chart
/// (spec: listening-module.md §6.1). The coaching output (explanation +
/// padded audio) lives in the row's JSONB columns; the standard sync
/// substrate fans it to the other platforms like any other row.
/// </summary>
public interface IListeningSessionRepository
{
    /// <summary>Upsert by client-minted id (idempotent on retry). Returns
    /// the session id.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<Guid> SaveAsync(ListeningSession session, CancellationToken ct = default);

    /// <summary>The child's solved charts, newest first.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<ListeningSession>> GetForUserAsync(Guid userId, int limit = 50,
        CancellationToken ct = default);

    /// <summary>One session straight from the wire (live values, not
    /// the JVM cache, which can be stale). The per-chart breakdown pane
    /// reads its reference under the narrow cloud_rights_v view — listening
    /// sessions have no RPC return value to lift the answer off of.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<ListeningSession> GetAsync(Guid sessionId, CancellationToken ct = default);

    /// <summary>Persist (or clear, when empty) the session's answer overrides.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SetOverridesAsync(Guid sessionId,
        System.Collections.Generic.IReadOnlyList<AlmeBex.Core.Listening.ListeningAnswerOverride> overrides,
        CancellationToken ct = default);

    /// <summary>Hard delete of one session — the per-row Delete button on
    /// the Library Award Receiver's Listening section. Sync propagates the
    /// tombstone to the other devices via the standard deletion-marker
    /// pipeline. Caller is responsible for confirming with the user before
    /// invoking; the repo doesn't ask.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeleteAsync(Guid sessionId, CancellationToken ct = default);
}
