using System.Runtime.CompilerServices;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// Persistence for dictation-writing attempts and their coaching findings
/// (spec: dictation-writing-module.md). An attempt is written linked to the
/// game_results row the judge already creates (WritingRecordingUploader), so
/// the main app's per-result writing view renders off it after a plain
/// /sync/pull. Findings carry the structured pipeline (Swift is the
/// reference; iOS's append path decodes them best-effort) and the per-child
/// correction-dismissal toggle.
/// </summary>
public interface ICompositionRepository
{
    /// <summary>Open an 'in_progress' row (status + presented prompt + the
    /// linking game_result + recording path). Returns the attempt id the
    /// judge/recorder then update.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<Guid> StartAsync(CompositionAttempt attempt, CancellationToken ct = default);

    /// <summary>Update the attempt's score/status/details_json after the
    /// local judge settles.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task UpdateAsync(CompositionAttempt attempt, CancellationToken ct = default);

    /// <summary>Recent attempts for <paramref name="userId"/>, newest first.
    /// Drives the library's per-child
    /// writing stats (tracked prompts). Reads the narrow cloud_rights_v
    /// view so the reference answer stays parent-side; answers use their
    /// own repository methods.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<CompositionAttempt>> GetForUserAsync(Guid userId, int limit = 50,
        CancellationToken ct = default);

    /// <summary>One attempt straight from the wire (live values, not the JVM
    /// cache, which can be stale). The per-attempt breakdown pane reads the
    /// reference answer off this — must be cloud_rights_v so the child's
    /// session never carries it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<CompositionAttempt> GetAsync(Guid attemptId, CancellationToken ct = default);

    /// <summary>Prompt keys ("prompt:<uuid>") the child has already written
    /// to completion, across every active child's rows — the
    /// never-before-written half of the library's writing stats is
    /// prompts.Count minus this set, per family.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlySet<string>> GetWrittenPromptKeysAsync(Guid userId,
        CancellationToken ct = default);

    /// <summary>Idempotent: drops any existing findings for the attempt, then
    /// inserts the judge's findings AND the chunk-scorer's word/punctuation
    /// corrections. The judge/recorder run once per attempt so today nothing
    /// should already exist; the refresh flow soft-deletes (deleted_at then
    /// removes), so nothing leaks through.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task RecordFindingsAsync(Guid attemptId,
        AlmeBex.Core.CloudBackend.Composition.CompositionAssessment assessment,
        CancellationToken ct = default);

    /// <summary>The findings attached to <paramref name="attemptId"/>, in
    /// insert order, dismissed ones included (callers filter). Server-side
    /// disputes (Justify mode) come from the history push, hung onto the
    /// caller's in-memory snapshot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<AlmeBex.Core.CloudBackend.Models.CompositionFinding>> GetFindingsAsync(
        Guid attemptId, CancellationToken ct = default);

    /// <summary>Every non-dismissed finding on the child's own rows (sync
    /// deltas) — the error half of the library's "has this concept ever been
    /// flagged" lookup (dismissed findings aren't flags).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<AlmeBex.Core.CloudBackend.Models.CompositionFinding>> GetLiveFindingsForUserAsync(
        Guid userId, CancellationToken ct = default);

    /// <summary>Per-child toggle: "the computer was right, I was wrong" flips the
    /// finding's dismissed state and sets resolved_by=child so the parent sees
    /// it was the child's own call (spec §4.8).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SetFindingDismissedAsync(Guid findingId, bool dismissed, CancellationToken ct = default);
}
