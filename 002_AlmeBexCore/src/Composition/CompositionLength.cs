namespace AlmeBex.Core.Composition;

/// <summary>
/// Unit count of a piece together with the moment it was confirmed.
/// </summary>
public sealed record CompositionLength(DateTimeOffset ConfirmedAt, int Units);
