// Text to speech on the desktop: espeak-ng (Debian espeak-ng) writes each utterance to a WAV that
// plays through IAudioService. espeak-ng reports no word progress here, so UtteranceRangeSpoken
// never fires, and its voices are all installed, so none goes missing offline.
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace AlmeBex.Services.Desktop;

public sealed class EspeakTextToSpeechService(IAudioService audio, ILogger<EspeakTextToSpeechService> logger) : ITextToSpeechService
{
    /// <summary>espeak-ng's natural rate, in words a minute.</summary>
    private const int NaturalWordsPerMinute = 175;

    private IPlaybackSession? _session;
    private CancellationTokenSource? _utterance;
    private bool _paused;

    public bool IsSupported { get; } = DesktopTools.Has("espeak-ng");

    public string UnsupportedReason => IsSupported ? "" : "espeak-ng is not installed.";

    public bool IsSpeaking { get; private set; }

    public bool SupportsPause => true;

    public event EventHandler? VoiceUnavailableOffline { add { } remove { } }

    public event Action<int, int>? UtteranceRangeSpoken { add { } remove { } }

    /// <summary>espeak-ng's voice list; a voice's id is its file name (e.g. gmw/en-US).</summary>
    public async Task<IReadOnlyList<TtsVoice>> GetVoicesAsync(CancellationToken ct = default)
    {
        var table = Encoding.UTF8.GetString(await DesktopTools.RunAsync("espeak-ng", ["--voices"], ct: ct));
        return table.Split('\n').Skip(1)
            .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(f => f.Length >= 5)
            .Select(f => new TtsVoice(f[4], f[3].Replace('_', ' '), f[1]) { IsBundledOffline = true })
            .ToList();
    }

    /// <summary>Returns when the utterance has played, or at once after <see cref="Stop"/>.</summary>
    public async Task SpeakAsync(string text, string voiceId, double rate, CancellationToken ct = default)
    {
        Stop();
        using var utterance = _utterance = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var wav = Path.Combine(Path.GetTempPath(), $"almebex-tts-{Guid.NewGuid():N}.wav");
        var voice = string.IsNullOrEmpty(voiceId) ? (Regex.IsMatch(text, @"\p{IsCJKUnifiedIdeographs}") ? "cmn" : "en") : voiceId;
        var wordsPerMinute = (int)Math.Clamp(Math.Round(NaturalWordsPerMinute * (rate > 0 ? rate : 1)), 80, 450);
        try
        {
            await DesktopTools.RunAsync("espeak-ng", ["-w", wav, "-v", voice, "-s", $"{wordsPerMinute}", text], ct: utterance.Token);
            var session = _session = await audio.CreatePlaybackSession(wav);
            await session.PlayAsync();
            IsSpeaking = true;
            while (session.IsPlaying || _paused) await Task.Delay(50, utterance.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            logger.LogDebug("Speech stopped");
        }
        finally
        {
            IsSpeaking = _paused = false;
            if (ReferenceEquals(_utterance, utterance)) _utterance = null;
            File.Delete(wav);
        }
    }

    public void Stop()
    {
        _paused = false;
        _session?.PauseAsync();
        try { _utterance?.Cancel(); } catch (ObjectDisposedException) { }
    }

    public void Pause()
    {
        if (_session?.IsPlaying != true) return;
        _paused = true;
        _session.PauseAsync();
    }

    public void Resume()
    {
        if (!_paused) return;
        _session?.PlayAsync();
        _paused = false;
    }
}
