using Microsoft.Extensions.Logging;
using AlmeBex.Core.Ai;
using AlmeBex.Core.Audio;
using AlmeBex.Core.Models;
using AlmeBex.Core.Oral;
using AlmeBex.Core.Services;

namespace AlmeBex.Services.Voice;

/// <summary>
/// App-side owner of the single oral-audio capture route (in
/// <see cref="OralAudioApp"/>). Chooses Pause recorded or On-device live
/// from the mode, produces a <see cref="OralCapturedTurn"/>, and gates cloud
/// Pause transcription on the AI-consent revision + demo. Owns the platform
/// listen-permission gate and the capped pre-POST decode, so
/// PauseConversationCoordinator keeps none of the pathway
/// (docs/ORAL_AUDIO_REFACTOR.md §8 ordering #4).
/// </summary>
public sealed partial class OralTurnCapture
{
    private readonly IAsrService _asr;
    private readonly IAudioService _audio;
    private readonly ILogger<OralTurnCapture> _logger;
    private readonly IListenPermissionGate? _listenGate;
    private readonly IAudioDecoder? _decoder;
    private readonly IAiConsentGate? _consent;
    private readonly OnDeviceLanguageAvailability _languages;
    private readonly OnDeviceLanguagePrecheck? _precheck;

    // Cloud Pause transcription is metered AI. A refused consent posts NO
    // transcription (live/on-device still owns its turns).
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public OralTurnCapture(
        IAsrService asr,
        IAudioService audio,
        ILogger<OralTurnCapture> logger,
        IListenPermissionGate? listenGate = null,
        IAudioDecoder? decoder = null,
        IAiConsentGate? consentGate = null,
        OnDeviceLanguageAvailability? languages = null,
        OnDeviceLanguagePrecheck? precheck = null)
    {
        _asr = asr;
        _audio = audio;
        _logger = logger;
        _listenGate = listenGate;
        _decoder = decoder;
        _consent = consentGate;
        // Without an injected instance, the remembered unavailable languages live only as long as
        // this capture object.
        _languages = languages ?? new OnDeviceLanguageAvailability();
        _precheck = precheck;
    }

    public OralCaptureRoute Route
    {
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get => OralAudioApp.RouteFor(_asr.RouteLabel);
    }

    private bool CloudTranscriptionAllowed
    {
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get => _asr.HonoursAiConsent == false || _consent is null || _consent.AllowsMeteredAi();
    }

    // Live recogniser ended the turn on language-model unavailability where a
    // cloud route exists: Pause falls back to a clean recorded cloud turn for
    // this exchange. No offline transcript path on a cloud-only platform, so
    // there hard failure remains honest.
    public bool FallsBackToCloudOnLanguageUnavailable
    {
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get => _asr.MayFailOffline == false
            && (_precheck is null || _precheck.IsCloudCapable);
    }

    // Short per-turn label for the live-turn Pause: maps the recogniser kind
    // to its indicator short name.
    public string AsrRouteLabel
    {
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get => OralAsrRouteLabel.ShortNameFor(_asr.RouteLabel);
    }

    // Mic permission (when owned) plus route availability. A capture source
    // nobody prepared is a declared absence: Pause stays unusable rather than
    // erroring per turn.
    public bool IsAvailable
    {
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get => (_listenGate?.IsConfirmed ?? true)
            && (Route == OralCaptureRoute.RecordedTurn
                ? _asr.IsProcessingAvailable
                : _asr.IsListeningAvailable);
    }

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void LogRecogniserEndedTurn(LiveRecognitionFailure failure)
    {
        // Report the route the turn actually ran on (the platform recogniser),
        // not the persisted Live mode — covers startup-unavailable too, where
        // the inner recogniser never streams.
        var route = OralAsrRouteLabel.ShortNameFor(_asr.RouteLabel);
        // The route label comes from the recogniser actually in use, so it is the same whichever
        // failure ended the turn.
        OralAudioLog.LiveTurnEndedByLanguageUnavailable(_logger, route);
    }

    // Fail-once device vocabulary per BCP-47 language: the instance is
    // app-lifetime (a singleton), so every later take-turn refuses in one
    // beat instead of re-attempting a recogniser known to be unavailable.
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void RememberLanguageUnavailable(string language)
    {
        _languages.MarkUnavailable(language);
        OralAudioLog.NotesOnDeviceLanguageUnavailable(_logger, language);
    }

    /// <summary>
    /// Wraps one live recogniser session. It marks unavailable languages, and it forwards at most
    /// one failure to the captured context.
    /// </summary>
    private sealed class LiveSession : IOralCaptureSession, IAsyncDisposable
    {
        private readonly ILiveAsrSession _inner;
        private readonly string _audioPath;
        private readonly OralCaptureRoute _route;
        private readonly OralTurnCapture _owner;
        private readonly SynchronizationContext _context;
        private readonly string _language;
        private int _failedRaised;

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public LiveSession(
            ILiveAsrSession inner,
            string audioPath,
            OralCaptureRoute route,
            OralTurnCapture owner,
            SynchronizationContext context,
            string language)
        {
            _inner = inner;
            _audioPath = audioPath;
            _route = route;
            _owner = owner;
            _context = context;
            _language = language;
            _inner.Failed += OnInnerFailed;
        }

        public event EventHandler<LiveRecognitionFailure>? Failed;

        // Remembered at the recogniser boundary — before the failure reaches
        // the coordinator's exchange handling — so the language shield applies
        // to every fail-once path the instant a turn ends in the condition.
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void RememberIfLanguageUnavailable(LiveRecognitionFailure failure)
        {
            if (failure.Kind == LiveRecognitionErrorKind.LanguageUnavailable)
            {
                _owner.RememberLanguageUnavailable(_language);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnInnerFailed(object? sender, LiveRecognitionFailure failure)
        {
            // This runs on whatever thread the recogniser publishes from, before the post. The
            // language is marked even if the posted callback runs late or is dropped by the guard
            // below.
            RememberIfLanguageUnavailable(failure);
            // The recogniser may publish off-main; the coordinator subscribes
            // as a UI participant and flips observable state.
            _context.Post(_ =>
            {
                // Only the first posted failure is logged and raised. Later failures from the same
                // session are dropped here, though each one has already been checked for language
                // unavailability.
                if (Interlocked.Exchange(ref _failedRaised, 1) == 1)
                {
                    return;
                }

                _owner.LogRecogniserEndedTurn(failure);
                Failed?.Invoke(this, failure);
            }, null);
        }

        public async Task<OralCapturedTurn> FinishAsync(CancellationToken ct)
        {
            var transcript = NormaliseTranscription((await _inner.StopAsync()).Text);
            var audioPath = OralAudioApp.ResolveOwnedCapture(_audioPath);
            return new OralCapturedTurn(
                Transcript: transcript,
                LiveTranscript: true,
                Route: _route,
                AudioFilePath: audioPath);
        }

        public async ValueTask DisposeAsync()
        {
            // Unsubscribe before disposing so failures the inner session raises during or after
            // disposal are not forwarded. Callbacks already posted to the context can still run.
            _inner.Failed -= OnInnerFailed;
            await _inner.DisposeAsync();
        }
    }

    /// <summary>
    /// One recorded turn: transcribed in the cloud when consent allows, decoded once, and finished
    /// at most once.
    /// </summary>
    private sealed class RecordedSession : IOralCaptureSession, IAsyncDisposable
    {
        private IRecordingSession _recording;
        private OralTurnCapture _owner;
        private string _language;
        private bool _finished;

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public RecordedSession(IRecordingSession recording, OralTurnCapture owner, string language)
        {
            _recording = recording;
            _owner = owner;
            _language = language;
        }

        public event EventHandler<LiveRecognitionFailure>? Failed;

        public async Task<OralCapturedTurn> FinishAsync(CancellationToken ct)
        {
            // Each recorded turn can be finished only once. The flag is set before the first
            // await, so a second call throws even while the first is still transcribing.
            if (_finished)
            {
                throw new InvalidOperationException("The recorded turn was already finished.");
            }

            _finished = true;
            // A refused consent leaves the transcript null, so no cloud request is made for this
            // turn.
            var transcript = _owner.CloudTranscriptionAllowed
                ? await _owner.TranscribeAsync(_recording.FilePath, ct, _language)
                : null;
            transcript = NormaliseTranscription(transcript);
            // The turn's single pre-POST decode: capped PCM when it fits, else
            // null so prosody falls back to its own bounded decode.
            byte[]? audioData = null;
            // Decoding only happens when there is a transcript and a decoder is wired. Otherwise
            // AudioData stays null.
            if (transcript is not null && _owner._decoder is not null)
            {
                var pcm = await _owner._decoder.TryDecodePreparedPauseAudioAsync(
                    _recording.FilePath, ct);
                if (pcm is not null)
                {
                    audioData = PcmWire.Encode(pcm.Samples, pcm.SampleRate);
                }
            }

            var recordedDuration = _owner._audio.GetRecordingDuration();
            return new OralCapturedTurn(
                Transcript: transcript,
                LiveTranscript: false,
                Route: OralCaptureRoute.RecordedTurn,
                AudioFilePath: _recording.FilePath,
                AudioData: audioData,
                RecordedDuration: recordedDuration > TimeSpan.Zero ? recordedDuration : null);
        }

        public async ValueTask DisposeAsync()
        {
            if (_recording is not null)
            {
                await _recording.DisposeAsync();
            }
        }
    }

    /// <summary>Transcribes a recorded turn; null when nothing usable came back.</summary>
    private async Task<string?> TranscribeAsync(string audioPath, CancellationToken ct, string language)
    {
        try
        {
            return (await _asr.TranscribeAsync(audioPath, language, ct)).Text;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Transcribing the recorded turn failed");
            return null;
        }
    }

    /// <summary>Trims the transcript; blank counts as nothing heard (null).</summary>
    private static string? NormaliseTranscription(string? transcript) =>
        string.IsNullOrWhiteSpace(transcript) ? null : transcript.Trim();
}
