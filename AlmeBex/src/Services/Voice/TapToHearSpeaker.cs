using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace AlmeBex.Services.Voice;

/// <summary>
/// One chip, one sound: speaks a single kana character (or short cluster) in the reading
/// language — Japanese hiragana via libs/voice-tts, shared by the editor and the reader's
/// Tap to hear pill (and the dialogue play control, which adds caption rows around it).
/// A new tap
/// cancels the previous one, so fast tapping never queues a backlog. Check <see cref="IsAvailable"/>
/// before enabling a touch UI (Japanese only — non-Japanese return false, so per-chip audio is
/// silent; the whole-page Read Aloud still works via system speech).
/// </summary>
public sealed class TapToHearSpeaker
{
    private readonly ITextToSpeechService _tts;
    private readonly IReadAloudSettings _readAloud;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    private string? _resolvedLanguage;
    private string? _resolvedVoiceId;
    private bool _voiceResolveFailed;
    private CancellationTokenSource? _cts;

    public TapToHearSpeaker(ITextToSpeechService tts, IReadAloudSettings readAloud,
        Microsoft.Extensions.Logging.ILogger? logger = null)
    {
        _tts = tts;
        _readAloud = readAloud;
        // A missing logger becomes NullLogger, so log calls need no null checks.
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>True when a Japanese voice exists on this system.</summary>
    public bool IsAvailable => _tts.IsSupported;

    /// <summary>
    /// Speaks <paramref name="text"/> in a voice of <paramref name="language"/> (the first voice when
    /// none matches), cancelling whatever this speaker was saying.
    /// </summary>
    public async Task SpeakAsync(string text, string language)
    {
        Stop();
        if (!IsAvailable || string.IsNullOrWhiteSpace(text)) return;
        var cts = _cts = new CancellationTokenSource();
        try
        {
            if (_resolvedLanguage != language && !_voiceResolveFailed)
            {
                var voices = await _tts.GetVoicesAsync(cts.Token);
                _resolvedVoiceId = (voices.FirstOrDefault(v => v.Language.StartsWith(language, StringComparison.OrdinalIgnoreCase))
                    ?? voices.FirstOrDefault())?.Id;
                _resolvedLanguage = language;
                _voiceResolveFailed = _resolvedVoiceId is null;
            }
            await _tts.SpeakAsync(text, _resolvedVoiceId ?? "", _readAloud.SpeedRate, cts.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Speaking {Text} failed", text);
        }
    }

    /// <summary>Cancels any chip pronunciation that is still playing.</summary>
    public void Stop()
    {
        // The token is dropped after cancelling, so a repeated Stop is a no-op.
        _cts?.Cancel();
        _cts = null;
    }

}
