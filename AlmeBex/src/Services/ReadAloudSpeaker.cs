using Microsoft.Extensions.Logging;
using AlmeBex;
using System.Diagnostics;
using AlmeBex.Core.CloudBackend.Assistant;
using AlmeBex.Core.Text;

namespace AlmeBex.Services;

/// <summary>
/// Read-aloud layer over local TTS with an online upgrade: the automatic voice is
/// synthesized in the cloud when the user is signed in, and any miss falls back to the
/// on-device voice. <see cref="CanSpeakOnline"/> tells the verse pre-flight whether a
/// local miss can still be answered with audio.
/// </summary>
internal sealed class ReadAloudSpeaker : IReadAloudSpeaker
{
    private readonly ITextToSpeechService _tts;
    private readonly ICloudTtsService _cloudTts;
    private readonly ICloudAudioPlayer _cloudAudio;
    private readonly ILogger<ReadAloudSpeaker> _logger;

    public ReadAloudSpeaker(
        ITextToSpeechService tts, ICloudTtsService? cloudTts = null,
        ICloudAudioPlayer? cloudAudio = null, ILogger<ReadAloudSpeaker>? logger = null)
    {
        _tts = tts;
        // Cloud synthesis and playback default to the concrete services when not injected.
        _cloudTts = cloudTts ?? new NullCloudTtsService();
        _cloudAudio = cloudAudio ?? new CloudAudioPlayer(new NoOpAudioService());
        _logger = logger ?? SerilogLoggerFactory.CreateLogger<ReadAloudSpeaker>();
    }

    public bool CanSpeakOnline => _cloudTts.IsConfigured;

    public bool HasSpeech => _tts.IsSupported || CanSpeakOnline;

    private readonly Stopwatch _spoken = new();
    private SpeechStatus _status;
    private double _totalSeconds;

    public SpeechStatus Status => _status;

    public double PositionSeconds => _spoken.Elapsed.TotalSeconds;

    /// <summary>Estimated from the text's length at the rate (the voices report no duration).</summary>
    public double TotalSeconds => _totalSeconds;

    public void Stop()
    {
        _tts.Stop();
        _cloudAudio.Stop();
        _spoken.Reset();
        _status = SpeechStatus.Idle;
    }

    public void Pause()
    {
        _tts.Pause();
        _cloudAudio.Pause();
        _spoken.Stop();
        if (_status == SpeechStatus.Speaking)
            _status = SpeechStatus.Paused;
    }

    public void Resume()
    {
        _tts.Resume();
        _cloudAudio.Resume();
        if (_status != SpeechStatus.Paused)
            return;
        _status = SpeechStatus.Speaking;
        _spoken.Start();
    }

    public async Task SpeakAsync(
        string text, string? resolvedVoiceId, double rate, CancellationToken ct)
    {
        // An explicit on-device voice means the user opted out of online — local only,
        // even when signed in and "Online voice" is on. Only the automatic voice may be
        // upgraded to the online voice.
        var manual = !string.IsNullOrEmpty(resolvedVoiceId);
        _totalSeconds = KaraokeTimingEstimator.Create(text.Any(c => c >= '\u3000') ? "zh" : "en", rate,
            KaraokeTimingEstimator.GraphemeClusterBounds(text)).TotalDurationMs / 1000;
        _status = SpeechStatus.Speaking;
        _spoken.Restart();
        try
        {
        if (!manual && CanSpeakOnline)
        {
            byte[]? audio = null;
            try
            {
                audio = await _cloudTts.SynthesizeAsync(text, string.Empty, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Warn($"Cloud speech failed for '{Preview(text)}'", ex);
            }
            // Null or empty audio also falls back to the device voice.
            if (audio is { Length: > 0 })
            {
                _logger.LogDebug(
                    "Read aloud uses online voice: '{Segment}' at {Rate}x",
                    Preview(text), rate);
                // Returns so the text is not also spoken locally.
                await _cloudAudio.PlayAsync(audio, ct);
                return;
            }
        }
        _logger.LogDebug(
            "Read aloud uses on-device voice: '{Segment}' voice {Voice} at {Rate}x",
            Preview(text), resolvedVoiceId is null ? "(System default)" : resolvedVoiceId, rate);
        await _tts.SpeakAsync(text, resolvedVoiceId, rate, ct);
        }
        finally
        {
            _spoken.Stop();
            _status = SpeechStatus.Idle;
        }
    }

    /// <summary>
    /// Log preview: line endings become spaces, the text is trimmed, then cut to 40 characters, so
    /// a 100-character segment logs its first 40.
    /// </summary>
    private static string Preview(string text) =>
        text.ReplaceLineEndings(" ").Trim() is var collapsed && collapsed.Length <= 40
            ? collapsed
            : collapsed[..40];

    private void Warn(string message, Exception ex)
    {
        _logger.LogWarning(ex, "{Message}", message);
    }
}
