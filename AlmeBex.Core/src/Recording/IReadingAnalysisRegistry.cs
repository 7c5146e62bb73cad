/*
 * Tracks background reading analyses between Begin and Complete, exposes those still active, and
 * raises events for changes and for finished jobs with their saved flag.
 */
namespace AlmeBex.Core.Recording;

/// <summary>The reading analyses running in the background.</summary>
public interface IReadingAnalysisRegistry
{
    event Action? Changed;

    event Action<ReadingAnalysisJob, bool>? JobCompleted;

    IReadOnlyList<ReadingAnalysisJob> Active { get; }

    void Begin(ReadingAnalysisJob job);

    void Complete(ReadingAnalysisJob job, bool saved);
}
