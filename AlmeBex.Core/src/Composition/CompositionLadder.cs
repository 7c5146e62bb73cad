namespace AlmeBex.Core.Composition;

/// <summary>The order prompts are offered in: lower school years first, then shorter pieces, text before picture prompts.</summary>
public static class CompositionLadder
{
    public static IReadOnlyList<CompositionPrompt> Sorted(IEnumerable<CompositionPrompt> prompts) =>
        prompts.OrderBy(p => p.YearMin)
            .ThenBy(p => p.YearMax)
            .ThenBy(p => p.MinUnits)
            .ThenBy(p => p.Kind)
            .ThenBy(p => p.Key, StringComparer.Ordinal)
            .ToList();
}
