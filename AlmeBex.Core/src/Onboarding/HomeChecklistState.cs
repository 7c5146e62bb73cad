namespace AlmeBex.Core.Onboarding;

/// <summary>
/// The facts about the user's progress from which the Home guide checklist is derived;
/// a derived checklist need not be stored.
/// </summary>
public sealed record HomeChecklistState(
    bool HasReader,
    bool HasReading,
    bool HasResult)
{
    /// <summary>True when every checklist item is complete.</summary>
    public bool IsComplete => HasReader && HasReading && HasResult;

    /// <summary>The leftmost unfinished item in <see cref="HomeGuide.Steps"/>, or null when complete.</summary>
    public HomeChecklistStep? NextStep =>
        !HasReader ? HomeChecklistStep.ImportBook :
        !HasReading ? HomeChecklistStep.HearItOut :
        !HasResult ? HomeChecklistStep.BuildASet :
        null;

    /// <summary>The steps done: a reader added, a reading made, a result seen.</summary>
    public IReadOnlyList<HomeChecklistStep> CompletedSteps =>
        [.. new[] { (HasReader, HomeChecklistStep.ImportBook), (HasReading, HomeChecklistStep.HearItOut), (HasResult, HomeChecklistStep.BuildASet) }
            .Where(s => s.Item1).Select(s => s.Item2)];

    /// <summary>Steps done now that <paramref name="reported"/> does not hold yet.</summary>
    public IEnumerable<HomeChecklistStep> NewlyCompleted(IReadOnlyCollection<HomeChecklistStep> reported) => CompletedSteps.Except(reported);

    /// <summary>Steps once reported done that are not done now.</summary>
    public IEnumerable<HomeChecklistStep> FormerlyCompleted(IReadOnlyCollection<HomeChecklistStep> reported) => reported.Except(CompletedSteps);

    /// <summary>Only the steps of the checklist itself.</summary>
    public static IEnumerable<HomeChecklistStep> CompletedOnly(IEnumerable<HomeChecklistStep> steps) => steps.Where(HomeGuide.Steps.Contains);
}
