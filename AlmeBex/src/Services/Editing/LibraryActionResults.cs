/*
 * Holds the outcome of each action, the report built from those outcomes, and the progress
 * snapshot sent while a plan runs.
 */
using AlmeBex.Core.Assistant.Actions;

namespace AlmeBex.Services.Editing;

public sealed record ActionOutcome(LibraryAction Action, bool Succeeded, string? Failure = null);
public sealed record ExecutionReport(IReadOnlyList<ActionOutcome> Outcomes)
{
    public static ExecutionReport Empty { get; } = new(Array.Empty<ActionOutcome>());
    /// <summary>
    /// Each count is recomputed on every access by scanning Outcomes. Succeeded plus Failed always
    /// equals Outcomes.Count.
    /// </summary>
    public int Succeeded => Outcomes.Count(outcome => outcome.Succeeded);
    public int Failed => Outcomes.Count(outcome => !outcome.Succeeded);
    public bool AnyFailed => Failed > 0;
}

public sealed record ExecutionProgress(int Completed, int Total, LibraryAction Current);
