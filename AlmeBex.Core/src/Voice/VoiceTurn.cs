/*
 * Turn-based voice dialog: a listen session raises partial transcripts and failures and finishes
 * with a VoiceTurn, while the engine holds a speaker, a listener, the current session and turn, a
 * speaking lifetime token and a dialog state. The engine raises its own public events from private
 * delegate fields, forwarding session events only while the speaking lifetime is live.
 */
namespace AlmeBex.Core.Voice;

using AlmeBex.Core.Services;
using System.Threading;
using System.Threading.Tasks;

public sealed record VoiceTurn(
    string Transcript,
    TimeSpan Duration,
    string AudioPath,
    LiveRecognitionFailure? Failure = null);

public interface IDialogListenSession : IAsyncDisposable
{
    event EventHandler<string> PartialTranscript;

    TimeSpan Duration { get; }

    Task<VoiceTurn> FinishAsync();

    event EventHandler<LiveRecognitionFailure>? Failed;
}

public sealed class VoiceDialogEngine
{
    private IDialogSpeaker speaker;
    private IDialogListener listener;
    private readonly object stateGate = new();
    private IDialogListenSession? currentSession;
    private VoiceTurn? currentTurn;
    private CancellationTokenSource? speakLifetime;
    private VoiceDialogState state = VoiceDialogState.Idle;

    private static readonly TimeSpan speakTimeoutSlack;
    private EventHandler<VoiceDialogState>? stateChanged;
    private EventHandler<string>? partialHeard;
    private EventHandler<LiveRecognitionFailure>? listeningFailed;

    public VoiceDialogEngine(IDialogSpeaker speaker, IDialogListener listener)
    {
        this.speaker = speaker;
        this.listener = listener;
    }

    public VoiceDialogState State => this.state;

    /// <summary>
    /// Explicit accessors store subscribers in the private field that SetState invokes.
    /// </summary>
    public event EventHandler<VoiceDialogState> StateChanged
    {
        add => stateChanged += value;
        remove => stateChanged -= value;
    }

    public event EventHandler<string> PartialHeard
    {
        add => partialHeard += value;
        remove => partialHeard -= value;
    }

    public event EventHandler<LiveRecognitionFailure> ListeningFailed
    {
        add => listeningFailed += value;
        remove => listeningFailed -= value;
    }

    public bool CanSpeak { get; }

    public bool CanListen { get; }

    public bool SupportsAutoListen { get; }

    private void SetState(VoiceDialogState next)
    {
        // The state is assigned before handlers run, so a handler that reads State sees the new
        // value.
        this.state = next;
        this.stateChanged?.Invoke(this, next);
    }

    /// <summary>
    /// False when no lifetime exists or it has been cancelled.
    /// </summary>
    private bool CanContinue => this.speakLifetime is { IsCancellationRequested: false };

    private void OnPartial(object? sender, string text)
    {
        // Drops partial text arriving after cancellation or before any lifetime is set.
        if (!CanContinue)
        {
            return;
        }

        this.partialHeard?.Invoke(this, text);
    }

    private void OnFailed(object? sender, LiveRecognitionFailure failure)
    {
        // Failures follow the same rule, so none reach subscribers after cancellation.
        if (!CanContinue)
        {
            return;
        }

        this.listeningFailed?.Invoke(this, failure);
    }
}
