/*
 * Runs one live recognition pass. Start activates the audio session and creates an on-device
 * request that reports partial results. It registers OnResult as the task callback, then installs
 * an input tap that appends microphone buffers to the request before starting the engine. Each
 * changed hypothesis is raised through TranscriptUpdated with a validity flag. Recognizer and
 * engine errors are stored in Failure and raised through Failed.
 */
using System;
using System.Diagnostics;
using AVFoundation;
using Foundation;
using Microsoft.Extensions.Logging;
using Speech;
using AlmeBex.Core.Models;
using AlmeBex.Core.Services;
using AlmeBex.Services;

namespace AlmeBex.Platforms.iOS;

/// <summary>
/// Live transcription over microphone input using Apple's Speech framework: a passive
/// AVAudioEngine input tap feeds an SFSpeechAudioBufferRecognitionRequest which streams
/// partial-results updates. Runs locally (RequiresOnDeviceRecognition).
/// </summary>
internal sealed partial class AppleSpeechLiveSession : ILiveAsrSession, IAsyncDisposable
{
    private readonly SFSpeechRecognizer _recognizer;
    private readonly ILogger _logger;
    private readonly AVAudioEngine _engine;
    /// <summary>
    /// Started in the field initializer, so SessionElapsed counts from construction rather than
    /// from Start.
    /// </summary>
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

    private SFSpeechAudioBufferRecognitionRequest? _request;
    private SFSpeechRecognitionTask? _task;
    /// <summary>
    /// Holds the last text raised, so repeated partial results with identical text produce no
    /// update.
    /// </summary>
    private string _lastText = string.Empty;
    private bool _stopped;
    private bool _disposed;
    public event EventHandler<LiveTranscriptUpdate>? TranscriptUpdated;
    public event EventHandler<LiveRecognitionFailure>? Failed;
    public LiveRecognitionFailure? Failure { get; private set; }

    public AppleSpeechLiveSession(SFSpeechRecognizer recognizer, LiveAsrOptions options, ILogger logger)
    {
        _recognizer = recognizer;
        _logger = logger;
        _engine = new AVAudioEngine();
    }

    /// <summary>
    /// Creates the recognition request and starts the audio engine with a passive input tap.
    /// </summary>
    internal void Start()
    {
        // The session is configured before the engine starts; the mode is SpokenAudio when the
        // policy begins listening, otherwise Default.
        AudioSessionConfigurator.Activate(stage: "live.asr.start",
            mode: LivePlaybackAudioSessionPolicy.BeginsListening
                ? AVAudioSessionMode.SpokenAudio
                : AVAudioSessionMode.Default,
            options: LivePlaybackAudioSessionPolicy.Options,
            category: LivePlaybackAudioSessionPolicy.Category);

        // With partial results on, the callback fires repeatedly as the hypothesis grows, and the
        // final one arrives with IsFinal set.
        _request = new SFSpeechAudioBufferRecognitionRequest
        {
            ShouldReportPartialResults = true,
            RequiresOnDeviceRecognition = true,
            AddsPunctuation = true
        };

        // The task and request exist before the tap is installed, so the first buffer always finds
        // a request to append to.
        _task = _recognizer.GetRecognitionTask(_request, OnResult);

        var inputNode = _engine.InputNode;
        // The tap uses the input node's own bus-0 format, so buffers go to the request without
        // conversion.
        var format = inputNode.GetBusOutputFormat(0);

        // Passive tap: we only feed the SFSpeechAudioBufferRecognitionRequest.
        inputNode.InstallTapOnBus(0, 2048, format, OnEngineBuffer);

        _engine.Prepare();
        // A start failure does not throw; it is mapped and reported through Failure and the Failed
        // event instead.
        _engine.StartAndReturnError(out var engineError);
        if (engineError is not null)
        {
            _logger.LogError("AVAudioEngine failed to start: {Error}", engineError);
            EndWithFailure(LiveRecognitionFailureMapper.FromError(
                engineError.Domain, (long)engineError.Code, engineError.LocalizedDescription,
                "Starting live audio failed"));
        }
    }

    private void OnEngineBuffer(AVAudioPcmBuffer? buffer, AVAudioTime? when)
    {
        // Buffers that arrive after stop, or with no request, are dropped.
        if (_stopped || buffer is null || _request is null) return;
        try
        {
            _request.Append(buffer);
        }
        catch (ObjectDisposedException)
        {
            // Request disposed between nil check and append; ignore.
        }
    }

    private void OnRecognitionError(string domain, long code, string description)
    {
        _logger.LogError("Speech recognition returned an error: {Domain}:{Code} {Description}",
            domain, code, description);
        EndWithFailure(LiveRecognitionFailureMapper.FromError(domain, code, description));
    }

    /// <summary>
    /// Failure is set before the event is raised, so handlers can read it from the session as well.
    /// </summary>
    private void EndWithFailure(LiveRecognitionFailure failure)
    {
        Failure = failure;
        Failed?.Invoke(this, failure);
    }

    private void OnResult(SFSpeechRecognitionResult? result, NSError? error)
    {
        if (error is not null)
        {
            OnRecognitionError(error.Domain, (long)error.Code, error.LocalizedDescription);
            return;
        }
        if (result is null) return;

        // A missing transcription becomes empty text; because _lastText starts empty, an initial
        // empty result raises nothing.
        var text = result.BestTranscription?.FormattedString ?? string.Empty;

        // For example, partials "he", "hello", "hello" raise two updates, and the third is
        // skipped.
        if (text == _lastText) return;
        _lastText = text;

        // Both stay null here, so every update has IsNewSegment true and carries no caret or start
        // time.
        int? caret = null;
        double? start = null;
        // Text the filter rejects is still raised, with Rejected set, not dropped.
        var valid = LiveHypothesisFilter.IsValid(text);

        var update = new LiveTranscriptUpdate(
            Text: text,
            Rejected: !valid,
            IsFinal: result.IsFinal,
            SessionElapsed: _stopwatch.Elapsed,
            CaretRangeInLastSegment: caret,
            StartAbsoluteSeconds: start,
            IsNewSegment: caret is null);

        TranscriptUpdated?.Invoke(this, update);
    }
}
