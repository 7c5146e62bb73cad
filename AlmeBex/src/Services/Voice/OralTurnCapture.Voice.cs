using System.ComponentModel;
using AlmeBex.Core.Services;

namespace AlmeBex.Services.Voice;

/// <summary>
/// The half that opens a spoken turn: records from the microphone and ends the turn by itself
/// when the child stops speaking (or says nothing at all).
/// </summary>
public sealed partial class OralTurnCapture : INotifyPropertyChanged
{
    private const double SpeechPowerDb = -40;
    private static readonly TimeSpan EndSilence = TimeSpan.FromSeconds(1.2);
    private static readonly TimeSpan NothingHeardAfter = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan LongestTurn = TimeSpan.FromSeconds(60);

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>A turn is being recorded.</summary>
    public bool IsCapturing { get; private set; }

    /// <summary>A turn is open (recording or being finished).</summary>
    public bool IsRunning { get; private set; }

    /// <summary>This capture takes spoken turns only.</summary>
    public bool SupportsTypedMessage => false;

    /// <summary>Starts recording one turn in <paramref name="language"/> (a BCP-47 tag).</summary>
    public async Task<IOralCaptureSession> BeginVoiceCaptureAsync(string? language, CancellationToken ct = default)
    {
        if (_listenGate is not null && await _listenGate.TryPermitListenAsync(ct) != ListenPermissionOutcome.Granted)
        {
            throw new OperationCanceledException("Listening was not permitted.");
        }

        var recording = await _audio.StartRecordingAsync(ct);
        SetState(capturing: true, running: true);
        return new VoiceTurn(this, recording, new RecordedSession(recording, this, language ?? "zh"));
    }

    private void SetState(bool capturing, bool running)
    {
        IsCapturing = capturing;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCapturing)));
        IsRunning = running;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRunning)));
    }

    /// <summary>A recorded turn that waits for the end of speech from the microphone's levels.</summary>
    private sealed class VoiceTurn(OralTurnCapture owner, IRecordingSession recording, IOralCaptureSession inner) : IOralCaptureSession
    {
        public event EventHandler<LiveRecognitionFailure>? Failed
        {
            add => inner.Failed += value;
            remove => inner.Failed -= value;
        }

        public async Task<OralCapturedTurn> ContinueAsync()
        {
            var audio = owner._audio;
            var started = DateTime.UtcNow;
            DateTime? lastSpeech = null;
            audio.StartCaptureMonitor(TimeSpan.FromSeconds(5).Ticks);
            try
            {
                while (true)
                {
                    await Task.Delay(100);
                    var now = DateTime.UtcNow;
                    if (audio.DrainLevelSamples().Any(s => s.AveragePower > SpeechPowerDb)) lastSpeech = now;
                    if (lastSpeech is { } heard ? now - heard >= EndSilence : now - started >= NothingHeardAfter) break;
                    if (now - started >= LongestTurn || audio.DrainLevelFailed()) break;
                }
            }
            finally
            {
                audio.StopCaptureMonitor();
            }

            await recording.StopAsync();
            owner.SetState(capturing: false, running: true);
            try
            {
                var turn = await inner.FinishAsync(CancellationToken.None);
                return lastSpeech is null ? turn with { NothingHeard = true } : turn;
            }
            finally
            {
                owner.SetState(capturing: false, running: false);
            }
        }

        public Task<OralCapturedTurn> FinishAsync(CancellationToken ct) => inner.FinishAsync(ct);

        public void Cancel()
        {
            recording.TryCancel();
            owner.SetState(capturing: false, running: false);
        }

        public ValueTask DisposeAsync() => inner.DisposeAsync();
    }
}
