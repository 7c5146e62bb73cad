namespace AlmeBex.Core.Games;

using AlmeBex.Core.Text;

/// <summary>A played card with its score.</summary>
public sealed record CardResult(ListCard Card, CardScore Score);
