using System.Runtime.CompilerServices;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// Per-child Oral English practice sessions and their turns. Sessions and
/// turns are read/write through the standard sync substrate (owner-scoped
/// family_profile RLS); audio uploads route to the same private block-audio
/// bucket the library uses, under a per-child folder.
/// </summary>
public interface IOralSessionRepository
{
    /// <summary>Create a new session row and return its id.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<Guid> StartAsync(OralSession session, CancellationToken ct = default);

    /// <summary>Patch the session's completion metadata (conversation id +
    /// completed_at) once the conversation has ended.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task UpdateSessionAsync(Guid sessionId, string conversationId,
        DateTimeOffset? completedAt, CancellationToken ct = default);

    /// <summary>Insert a single turn — both the child's turns and the Zen
    /// Tutor's turns land here. Audio inside has already been uploaded via
    /// <see cref="UploadTurnAudioAsync"/>.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task AddTurnAsync(OralTurn turn, CancellationToken ct = default);

    /// <summary>Patch the help-usage tallies on a turn row. Called when the
    /// child uses a Zen Tutor aid so the next dashboard refresh shows it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task UpdateHelpAsync(Guid sessionId, int turnIndex, int replays, bool slowerUsed, bool englishUsed,
        CancellationToken ct = default);

    /// <summary>Upload one turn's audio MP3 to the block-audio bucket under
    /// oral/{user_id}/{session_id}/{turn_index}.mp3. Caller has already
    /// bounded the input length (90s per turn matches the picture-sentence
    /// block-submit cap).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<string> UploadTurnAudioAsync(Guid sessionId, int turnIndex, Stream audio,
        string contentType, CancellationToken ct = default);

    /// <summary>Recent sessions, newest first. Caller-scoped via
    /// `family_profile` RLS — a child's own device sees their own; a parent
    /// reading via the cloud RPC sees the helped child's sessions. Drives
    /// the Zen Tutor dashboard.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<OralSession>> GetRecentAsync(Guid? userId,
        int limit = 30, CancellationToken ct = default);

    /// <summary>One session by id. Throws NotFoundException if it doesn't
    /// exist (or the family scope hides it).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<OralSession> GetAsync(Guid sessionId, CancellationToken ct = default);

    /// <summary>A visit's skill breakdown — the claude-haiku rubric assessment
    /// (spec/tutor/oral.plan.md §10.2) — plus any parent per-area overrides.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<(IReadOnlyList<Core.Oral.OralFeedbackItem> Items, IReadOnlyList<Core.Oral.OralFeedbackOverride> Overrides)>
        GetFeedbackAsync(Guid sessionId, CancellationToken ct = default);

    /// <summary>Replace a visit's skill breakdown (delete the prior rows,
    /// insert the new assessment tagged with its model).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SaveFeedbackAsync(Guid sessionId, IReadOnlyList<Core.Oral.OralFeedbackItem> items, string model,
        CancellationToken ct = default);

    /// <summary>Upsert (or clear, when the band is null) a parent's override
    /// for one skill area on a visit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SetOverrideAsync(Guid sessionId, Core.Oral.OralFeedbackArea area, Core.Oral.OralBand? band,
        CancellationToken ct = default);

    /// <summary>
    /// Deletes one session by id. Turns, feedback items, parent overrides and turn audio under
    /// oral/{user_id}/{session_id}/ are all keyed by this same session id. Anything reading them
    /// afterwards should expect the session to be gone.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeleteAsync(Guid sessionId, CancellationToken ct = default);

    /// <summary>All turns on a session, in turn_index order. The child's transcript card.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<OralTurn>> GetTurnsAsync(Guid sessionId, CancellationToken ct = default);
}
