using System.Text.Json;
using AlmeBex.Core.Models;

namespace AlmeBex.Core.Recording;

/// <summary>
/// The stamp a transcript sidecar is trusted against: the size and hash of the
/// audio, the requested language, and the build that made the transcript.
/// </summary>
public sealed record TranscriptCacheKey(long AudioBytes, string AudioSha256, string Language, string Build);

/// <summary>
/// A transcription result together with the stamp it was produced under and
/// the engine that produced it.
/// </summary>
public sealed record CachedTranscript(TranscriptCacheKey Key, string Engine, TranscriptResult Transcript);
