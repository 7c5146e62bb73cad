namespace AlmeBex.Core.Composition;

/// <summary>
/// Pairs a persisted plan key with the group it belongs to.
/// </summary>
public sealed record CompositionPlanField(string Key, CompositionPlanGroup Group)
{
    /// <summary>What the box holds; the story plan's own keys are body text.</summary>
    public CompositionPlanFieldKind Kind { get; init; } = CompositionPlanFieldKind.Body;

    /// <summary>The field's heading as the plan names it, its key ("when", "bay_grammar_01_把").</summary>
    public string Heading => Key;
}

/// <summary>The kinds of box a composition plan lays out.</summary>
public enum CompositionPlanFieldKind
{
    Body,
    ImageExcerpt,
    Situation,
    ExercisePrompt,
}

/// <summary>The heading prefixes that mark a plan field's part.</summary>
public static class HeadingSegment
{
    /// <summary>A grammar-bay box: "bay_grammar_", two digits, "_" and the headword.</summary>
    public const string bayGrammar = "bay_grammar_";

    /// <summary>A composition exercise's prompt box.</summary>
    public const string compositionExercise = "composition_exercise";
}
