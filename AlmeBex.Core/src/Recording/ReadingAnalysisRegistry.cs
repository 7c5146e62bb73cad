/*
 * Keeps the list of reading-analysis jobs in progress and tells listeners when it changes. Begin
 * and Complete update the list under one lock, then raise events outside it. Active hands out a
 * snapshot array.
 */
using System.Collections.Generic;

namespace AlmeBex.Core.Recording;

public sealed class ReadingAnalysisJob
{
    public Guid Id { get; } = Guid.NewGuid();

    public Guid? BookId { get; init; }

    /// <summary>The page a single-page take was read on; null for a whole-book take.</summary>
    public Guid? PageId { get; init; }

    public string BookTitle { get; init; } = "";

    public DateTimeOffset StartedAt { get; init; } = DateTimeOffset.Now;

    public string AudioPath { get; init; } = "";

    public object? Owner { get; init; }
}

public sealed class ReadingAnalysisRegistry : IReadingAnalysisRegistry
{
    private readonly object gate = new();
    private readonly List<ReadingAnalysisJob> active = new();

    public event Action? Changed;

    public event Action<ReadingAnalysisJob, bool>? JobCompleted;

    public IReadOnlyList<ReadingAnalysisJob> Active
    {
        // A copy is returned so callers can enumerate it while other threads call Begin or
        // Complete.
        get { lock (gate) return active.ToArray(); }
    }

    public void Begin(ReadingAnalysisJob job)
    {
        lock (gate) active.Add(job);
        Changed?.Invoke();
    }

    public void Complete(ReadingAnalysisJob job, bool saved)
    {
        // Matches by Id, so a duplicated Begin is cleared in one call, and an unknown job changes
        // nothing yet still raises both events.
        lock (gate) active.RemoveAll(j => j.Id == job.Id);
        // A handler exception is swallowed so that Changed is still raised.
        try { JobCompleted?.Invoke(job, saved); } catch { }
        Changed?.Invoke();
    }
}
