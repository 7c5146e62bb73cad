/*
 * Declares a cloud transcription contract: a general method that takes a language code, dedicated
 * entry points for shared files and voice questions, and flags for configuration and in-flight
 * requests.
 */
using AlmeBex.Core.Ai;
using AlmeBex.Core.Models;

namespace AlmeBex.Core.CloudBackend.Asr;

public interface ICloudTranscriber
{
    /// <summary>
    /// The general method's language parameter defaults to "zh", not to this value.
    /// </summary>
    public const string AutoLanguage = "auto";

    bool IsConfigured { get; }

    /// <summary>True while a transcription request is in flight.</summary>
    bool IsStreaming { get; }

    Task<TranscriptResult> TranscribeAsync(byte[] audio, string fileName, string language = "zh",
        CancellationToken ct = default, IProgress<TimeSpan>? waiting = null, AiPurpose? disclosedAs = null);

    Task<TranscriptResult> TranscribeSharedFileAsync(
        byte[] audio, string fileName, CancellationToken ct = default);

    Task<TranscriptResult> TranscribeVoiceQuestionAsync(
        byte[] audio, string fileName, string language, CancellationToken ct = default);
}
