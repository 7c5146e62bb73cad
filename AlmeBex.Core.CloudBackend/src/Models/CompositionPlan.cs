using AlmeBex.Core.Composition;

namespace AlmeBex.Core.CloudBackend.Models;

/// <summary>
/// The child's answer to one criterion on the pre-writing sheet. Typed rather
/// than boolean, so "not sure" can be recorded as a real answer.
/// </summary>
public sealed record CompositionCriterion(string Key, CompositionCriterionState State, string? Note = null);

/// <summary>Counted facts about a composition's text.</summary>
public sealed record CompositionFacts(
    int UnitCount,
    int WrongCharacterCount,
    double? WrongPer100,
    int DescriptionSentenceCount,
    bool WrongCharacterSuppressed)
{
    /// <summary>
    /// Shared default: every count is zero, WrongPer100 is null rather than 0 so no rate is
    /// reported, and nothing is suppressed.
    /// </summary>
    public static readonly CompositionFacts Empty = new(0, 0, null, 0, false);
}
