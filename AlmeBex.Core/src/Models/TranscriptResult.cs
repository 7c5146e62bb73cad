namespace AlmeBex.Core.Models;

/// <summary>A transcript's text and, where the engine gave timings, its segments.</summary>
public sealed record TranscriptResult(string? Text, IReadOnlyList<TranscriptSegment>? Segments = null);
