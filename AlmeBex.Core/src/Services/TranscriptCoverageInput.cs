using AlmeBex.Core.Models;

namespace AlmeBex.Core.Services;

/// <summary>The whole-book coverage tail's input — captured from the motor BEFORE the awaits, so a
/// ToTextResult superseded mid-flight (its VM cleared the session for a new one) still scores the book it
/// read: coverage truth is diary evidence mid-listen, and events stay keyed to the book whose motor filled them.</summary>
public sealed record TranscriptCoverageInput(
    TimeSpan RecordingDuration,
    IReadOnlyList<TranscriptSegment> Segments,
    int? StartPageIndex,
    int? FurthestPageIndex,
    int? LastHeardPageIndex);
