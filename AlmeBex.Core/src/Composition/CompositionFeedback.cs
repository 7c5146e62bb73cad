namespace AlmeBex.Core.Composition;

/// <summary>
/// Pure view over a recording's stored findings: a one-line summary and per-category counts.
/// </summary>
public static class CompositionFeedback
{
  /// <summary>
  /// A rate needs a unit count of at least 40.
  /// </summary>
  public const int MinUnitsForRate = 40;
}
