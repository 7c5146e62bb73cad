using AlmeBex.Core.Voice;

namespace AlmeBex.Services.Voice;

/// <summary>
/// Dialogue play control audio (IDialogSpeaker). vi/en lines go through system speech
/// (no voice files exist for them); ja lines go through the Japanese voice — per-sentence
/// streams with a <see cref="IJapaneseStreamSource"/>, else ONE connection for the whole
/// line via the chip speaker's seam (System.Speech) — and ride the reader's <see cref="SpeedRate"/>.
/// </summary>
public sealed class TtsDialogSpeaker : IDialogSpeaker
{
    private readonly ITextToSpeechService _tts;
    private readonly IReadAloudSettings _settings;
    private readonly IReadAloudSpeaker _speaker;

    public TtsDialogSpeaker(ITextToSpeechService tts, IReadAloudSettings settings, IReadAloudSpeaker speaker)
    {
        _tts = tts;
        _settings = settings;
        _speaker = speaker;
    }

    /// <summary>
    /// True with system speech alone, even when no Japanese voice exists.
    /// </summary>
    public bool IsAvailable => _tts.IsSupported || _speaker.HasSpeech;

    public void Stop()
    {
        // Only the shared speaker is stopped; the TTS service is not called.
        _speaker.Stop();
    }

    /// <summary>
    /// Keeps the setting between 0.5 and 2.0, e.g. 3.0 becomes 2.0 and 0.25 becomes 0.5.
    /// </summary>
    private double SpeedRate => Math.Clamp(_settings.SpeedRate, 0.5, 2.0);
}
