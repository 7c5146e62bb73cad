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
}
