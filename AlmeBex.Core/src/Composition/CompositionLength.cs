namespace AlmeBex.Core.Composition;

/// <summary>
/// Unit count of a piece together with the moment it was confirmed.
/// </summary>
public sealed record CompositionLength(DateTimeOffset ConfirmedAt, int Units)
{
    /// <summary>The piece's length in units (characters or words); 0 before it is counted.</summary>
    public static int Classify(AlmeBex.Core.CloudBackend.Models.CompositionAttempt attempt) => attempt.UnitCount ?? 0;

    /// <summary>How many sheets were photographed.</summary>
    public static int Pages(AlmeBex.Core.CloudBackend.Models.CompositionAttempt attempt) => attempt.PageBlobPaths.Count;
}
