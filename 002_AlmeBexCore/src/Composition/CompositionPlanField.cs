namespace AlmeBex.Core.Composition;

/// <summary>
/// Pairs a persisted plan key with the group it belongs to.
/// </summary>
public sealed record CompositionPlanField(string Key, CompositionPlanGroup Group);
