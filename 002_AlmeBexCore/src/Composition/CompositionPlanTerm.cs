namespace AlmeBex.Core.Composition;

/// <summary>
/// A Chinese term and its pinyin, keyed by plan field in CompositionPlanTerms.
/// </summary>
public sealed record CompositionPlanTerm(string Hanzi, string Pinyin);
