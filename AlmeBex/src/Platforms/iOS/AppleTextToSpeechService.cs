/*
 * Speaks text with the system AVSpeechSynthesizer and tracks speaking state from its events.
 * DidStart sets IsSpeaking, while finish and cancel clear it and complete any pending wait. Stop,
 * Pause and Resume act only when the synthesizer is in a state where the call applies.
 * SpeakingChanged fires only when the state actually changes.
 */
using System;
using System.Threading.Tasks;
using AVFoundation;
using Foundation;
using Microsoft.Extensions.Logging;
using UIKit;
using AlmeBex.Services;

namespace AlmeBex.Platforms.iOS;

/// <summary>
/// iOS/Mac Catalyst speech synthesis via AVSpeechSynthesizer (system voices).
/// </summary>
public sealed partial class AppleTextToSpeechService : ITextToSpeechService
{
    private readonly ILogger<AppleTextToSpeechService> _logger;

    private readonly AVSpeechSynthesizer _synth = new();
    /// <summary>
    /// Pending completion for the current utterance; Complete resolves it and clears it, so each
    /// wait is completed once.
    /// </summary>
    private TaskCompletionSource<bool>? _tcs;
    private bool _speaking;

    public AppleTextToSpeechService(ILogger<AppleTextToSpeechService>? logger = null)
    {
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<AppleTextToSpeechService>.Instance;
        _synth.DidStart += (_, _) => SetSpeaking(true);
        _synth.DidFinish += (_, _) => { SetSpeaking(false); Complete(); };
        _synth.DidCancel += (_, _) => { SetSpeaking(false); Complete(); };
    }

    /// <summary>
    /// Evaluated once per instance from the current language voice; a missing voice also sets the
    /// unsupported reason below.
    /// </summary>
    public bool IsSupported { get; } = AVSpeechSynthesisVoice.CurrentLanguageVoice is not null;
    public string? UnsupportedReason { get; } =
        AVSpeechSynthesisVoice.CurrentLanguageVoice is null ? Strings.Tts_Unsupported : null;

    public bool IsSpeaking { get; private set; }
    public event EventHandler? SpeakingChanged;

    public void Stop()
    {
        if (_synth.Speaking || _synth.Paused)
            _synth.StopSpeaking(AVSpeechBoundary.Immediate);
        // Called even when nothing was speaking, so any pending wait is released at once; the
        // later DidCancel then finds _tcs already null.
        Complete();
    }

    /// <summary>
    /// Pause is offered whenever a voice for the current language exists.
    /// </summary>
    public bool SupportsPause => IsSupported;

    public void Pause()
    {
        if (_synth.Speaking && !_synth.Paused)
            _synth.PauseSpeaking(AVSpeechBoundary.Immediate);
    }

    public void Resume()
    {
        if (_synth.Paused)
            _synth.ContinueSpeaking();
    }

    /// <summary>
    /// Activates the playback audio session before the first utterance. Best-effort:
    /// synthesis proceeds on whatever mode the session already had if this fails.
    /// </summary>
    private void EnsurePlaybackSession() =>
        AudioSessionConfigurator.Activate(stage: "tts", mode: AVAudioSessionMode.SpokenAudio, options: default,
            category: AVAudioSessionCategory.Playback, mustSucceed: false);

    private void Complete()
    {
        // TrySetResult tolerates a wait that has already completed, as when Stop and the cancel
        // event both reach here.
        _tcs?.TrySetResult(true);
        _tcs = null;
        SetSpeaking(false);
    }

    private void SetSpeaking(bool value)
    {
        // Repeated calls with the same value raise no event, so listeners see only real
        // transitions.
        if (IsSpeaking == value) return;
        IsSpeaking = value;
        SpeakingChanged?.Invoke(this, EventArgs.Empty);
    }
}
