namespace AlmeBex.Core.Composition;

/// <summary>
/// A Chinese term, its pinyin and its meaning, keyed by plan field in CompositionPlanTerms.
/// </summary>
public sealed record CompositionPlanTerm(string Hanzi, string Pinyin, string English = "");
