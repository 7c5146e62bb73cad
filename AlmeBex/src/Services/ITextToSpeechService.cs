using AlmeBex.Core.Audio;

namespace AlmeBex.Services;

/// <summary>
/// Platform text-to-speech contract; check IsSupported before calling SpeakAsync.
/// </summary>
public interface ITextToSpeechService
{
    bool IsSupported { get; }
    /// <summary>
    /// Explains why IsSupported is false on this platform.
    /// </summary>
    string UnsupportedReason { get; }
    bool IsSpeaking { get; }
    /// <summary>
    /// Voice ids from this list are the ones SpeakAsync takes as voiceId.
    /// </summary>
    Task<IReadOnlyList<TtsVoice>> GetVoicesAsync(CancellationToken ct = default);

    /// <summary>Speak with a specific voice. <paramref name="rate"/> is the normalized
    /// multiplier we exposed in settings: 1.0 == natural. Each platform adapts to its own scale.</summary>
    Task SpeakAsync(string text, string voiceId, double rate, CancellationToken ct = default);
    /// <summary>
    /// Ends the utterance and loses its place; use it instead of Pause when SupportsPause is false.
    /// </summary>
    void Stop();

    /// <summary>True when the platform can suspend and resume an utterance
    /// without losing its place (&#160;iOS/macOS and Windows). Android has no
    /// pause concept, so callers fall back to <see cref="Stop"/>.</summary>
    bool SupportsPause { get; }
    /// <summary>
    /// Only keeps the utterance's place where SupportsPause is true.
    /// </summary>
    void Pause();
    void Resume();

    /// <summary>Fires on the main thread when the OS reports that the
    /// remembered voice isn't on this device anymore (iOS only — picked Enhanced
    /// / Premium gets removed under storage pressure).</summary>
    event EventHandler? VoiceUnavailableOffline;

    /// <summary>Char offset + length of the word the synthesizer just spoke. Raised
    /// from the platform's word-progress callback so a prose surface (&#160;Ask&#160;Jas)
    /// can clip <em>only the word                being read</em> &#8212; no inline XAML span churn during a rate-scrubber drag.
    /// Stop / native-pause also never mutates the surface (the caller clears on its own).</summary>
    event Action<int, int>? UtteranceRangeSpoken;
}
