namespace AlmeBex.Core.Models;

/// <summary>One timed stretch of a transcript, with the recogniser's confidence figures when given.</summary>
public sealed record TranscriptSegment(
    string Text,
    TimeSpan Start,
    TimeSpan End,
    double? NoSpeechProb = null,
    double? AvgLogprob = null);
