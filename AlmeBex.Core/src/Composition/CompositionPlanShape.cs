namespace AlmeBex.Core.Composition;

/// <summary>The story-planning structure shown to a composing child.</summary>
public static class CompositionPlanShape
{
    /// <summary>Stable persisted key for the "time and place" field. Persistence layers must store these keys, not copy labels.</summary>
    public const string When = "when";

    /// <summary>Stable persisted key for the "where" field.</summary>
    public const string Where = "where";

    /// <summary>Stable persisted key for the "who" field.</summary>
    public const string Who = "who";

    /// <summary>Stable persisted key for the "what happens" field.</summary>
    public const string What = "what";

    /// <summary>Stable persisted key for the opening field.</summary>
    public const string Opening = "opening";

    /// <summary>Stable persisted key for the event/cause field.</summary>
    public const string Cause = "cause";

    /// <summary>Stable persisted key for the climax field.</summary>
    public const string Climax = "climax";

    /// <summary>Stable persisted key for the result/consequence field.</summary>
    public const string Result = "result";

    /// <summary>Stable persisted key for the ending field.</summary>
    public const string Ending = "ending";

    public const int FirstNarrativeYear = 3;

    /// <summary>
    /// Static initializers run in textual order, so orderedKeys must stay below both field lists.
    /// If it moved above them, it would read null lists.
    /// </summary>
    private static readonly IReadOnlyList<CompositionPlanField> coreFields =
    [
        new(When, CompositionPlanGroup.Core),
        new(Where, CompositionPlanGroup.Core),
        new(Who, CompositionPlanGroup.Core),
        new(What, CompositionPlanGroup.Core)
    ];

    private static readonly IReadOnlyList<CompositionPlanField> flowFields =
    [
        new(Opening, CompositionPlanGroup.Flow),
        new(Cause, CompositionPlanGroup.Flow),
        new(Climax, CompositionPlanGroup.Flow),
        new(Result, CompositionPlanGroup.Flow),
        new(Ending, CompositionPlanGroup.Flow)
    ];

    /// <summary>
    /// Core keys come first, then flow keys, each in declaration order: nine keys in all.
    /// CompositionPlan validates every key it is given against this list.
    /// </summary>
    private static readonly IReadOnlyList<string> orderedKeys =
        coreFields.Concat(flowFields).Select(field => field.Key).ToArray();

    /// <summary>
    /// Returns the same array instance on every call.
    /// </summary>
    public static IReadOnlyList<string> AllKeys => orderedKeys;
}
