using AlmeBex.Core.Audio;
using AlmeBex.Core.Audio.Pitch;
using AlmeBex.Core.Oral;
using AlmeBex.Core.Services;
using AlmeBex.Core.Voice;

namespace AlmeBex.Services.Voice;

/// <summary>
/// Platform-neutral spoken-turn seam: opens a <see cref="IDialogListenSession"/>
/// over the platform's recording + streaming STT and yields the turn's text
/// and partials.
/// </summary>
public sealed class AsrDialogListener : IDialogListener
{
    private readonly IAsrService _asr;
    private readonly IAudioService _audio;
    private readonly IListenPermissionGate? _listenGate;
    private readonly string _language;
    // Decoder for the batch recording artifact; no decoder ⇒ no PCM.
    private readonly IAudioDecoder? _decoder;

    /// <summary>
    /// The language, "zh" unless given, goes unchanged to both the live options and batch
    /// transcription.
    /// </summary>
    public AsrDialogListener(IAsrService asr, IAudioService audio,
        IListenPermissionGate? listenGate = null, string language = "zh",
        IAudioDecoder? decoder = null)
    {
        _asr = asr;
        _audio = audio;
        _listenGate = listenGate;
        _language = language;
        _decoder = decoder;
    }

    public bool IsAvailable => _asr.IsAvailable;

    /// <summary>
    /// Whether a live recognition session can attach underneath this listener.
    /// Delegates to the bound engine's live-recognition support; otherwise the
    /// batch recording path is used.
    /// </summary>
    public bool SupportsStreaming => _asr.SupportsLiveRecognition;

    public async Task<IDialogListenSession> AcquireListenSessionAsync(CancellationToken ct = default)
    {
        // Checked before the permission gate, so an unavailable engine never triggers a permission
        // request.
        if (!IsAvailable) throw new InvalidOperationException("ASR engine is not available.");

        // A trigger must not re-acquire the mic without permission: checking here
        // fails fast at dispatch. null gate ⇒ no guard.
        if (_listenGate != null)
        {
            var pre = await _listenGate.TryPermitListenAsync(ct).ConfigureAwait(false);
            // Any outcome other than Granted refuses acquisition before a live session or
            // recording is opened.
            if (pre != ListenPermissionOutcome.Granted)
            {
                throw new IntentRecordingRejectedException(
                    $"audio-as-agent: record permission {pre} — session acquisition refused.");
            }
        }

        if (SupportsStreaming)
        {
            var live = await _asr.StartLiveSessionAsync(
                new LiveAsrOptions { Language = _language, InterimResults = true }, ct).ConfigureAwait(false);
            return new LiveSession(live);
        }

        // Only this path records through the audio service; the live path leaves it untouched.
        var recording = await _audio.StartRecordingAsync(ct).ConfigureAwait(false);
        return new BatchSession(recording, _asr, _language, _decoder);
    }

    private sealed class LiveSession : IDialogListenSession
    {
        private readonly ILiveAsrSession _inner;
        private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();

        public LiveSession(ILiveAsrSession inner)
        {
            _inner = inner;
            // Forwarding starts at construction; partials or failures raised before a caller
            // subscribes reach no handler and are lost.
            _inner.TranscriptUpdated += OnUpdate;
            _inner.Failed += OnFailed;
        }

        public event EventHandler<string>? PartialTranscript;
        public event EventHandler<LiveRecognitionFailure>? Failed;
        /// <summary>
        /// Read straight from the inner session, so a failure is visible even to a caller who
        /// subscribed to Failed too late.
        /// </summary>
        public LiveRecognitionFailure? Failure => _inner.Failure;

        private void OnUpdate(object? sender, LiveTranscriptUpdate update)
            => PartialTranscript?.Invoke(this, update.Text);

        private void OnFailed(object? sender, LiveRecognitionFailure failure)
            => Failed?.Invoke(this, failure);

        /// <summary>How long the session has listened (fixed once it finished).</summary>
        public TimeSpan Duration => _clock.Elapsed;

        public async Task<VoiceTurn> FinishAsync()
        {
            var result = await _inner.StopAsync().ConfigureAwait(false);
            _clock.Stop();
            return new VoiceTurn(result.Text ?? string.Empty, Duration, string.Empty, Failure);
        }

        public async ValueTask DisposeAsync()
        {
            // Detach before disposing the inner session, so updates or failures raised during its
            // teardown are not forwarded to this session's subscribers.
            _inner.TranscriptUpdated -= OnUpdate;
            _inner.Failed -= OnFailed;
            await _inner.DisposeAsync().ConfigureAwait(false);
        }
    }

    private sealed class BatchSession : IDialogListenSession
    {
        private IRecordingSession? _recording;
        private readonly IAsrService _asr;
        private readonly string _language;
        private readonly IAudioDecoder? _decoder;
        private bool _stopped;
        private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();

        public BatchSession(IRecordingSession recording, IAsrService asr, string language,
            IAudioDecoder? decoder)
        {
            _recording = recording;
            _asr = asr;
            _language = language;
            _decoder = decoder;
        }

        // Batch path is one-shot — no partials.
        public event EventHandler<string>? PartialTranscript
        {
            // Handlers are accepted and dropped; subscribing is harmless and never fires.
            add { }
            remove { }
        }

        // A batch take fails only by throwing from FinishAsync.
        public event EventHandler<LiveRecognitionFailure>? Failed
        {
            add { }
            remove { }
        }

        public TimeSpan Duration => _clock.Elapsed;

        public async Task<VoiceTurn> FinishAsync()
        {
            if (_recording is null)
                throw new InvalidOperationException("Listen session was reattached after disposal.");

            // Stopping comes first because transcription needs the file path that the stopped
            // recording returns.
            var path = await _recording.StopAsync().ConfigureAwait(false);
            _clock.Stop();
            var result = await _asr.TranscribeAsync(path, _language).ConfigureAwait(false);
            return new VoiceTurn(result.Text ?? string.Empty, Duration, path);
        }

        public async ValueTask DisposeAsync()
        {
            // Disposing stops a recording that never finished and releases its file; a later
            // FinishAsync then reports the disposal.
            if (_recording is { } recording)
            {
                _recording = null;
                await recording.DisposeAsync().ConfigureAwait(false);
            }
        }
    }
}

/// <summary>
/// One captured spoken turn: its transcript (and whether it came from the live recogniser), the
/// recorded audio artifact and its decoded PCM when it fits, its duration and capture route, and
/// whether nothing was heard or recognition failed.
/// </summary>
public sealed record OralCapturedTurn(
    string? Transcript,
    bool LiveTranscript,
    OralCaptureRoute Route,
    string AudioFilePath,
    byte[]? AudioData = null,
    TimeSpan? RecordedDuration = null,
    bool NothingHeard = false,
    LiveRecognitionFailure? Failure = null);
