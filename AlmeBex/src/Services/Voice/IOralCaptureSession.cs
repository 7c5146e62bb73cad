using AlmeBex.Core.Services;

namespace AlmeBex.Services.Voice;

/// <summary>How an oral turn is captured.</summary>
public enum OralCaptureRoute
{
    /// <summary>Recorded, then transcribed when the turn ends.</summary>
    RecordedTurn,
    /// <summary>Transcribed live by the on-device recogniser while the child speaks.</summary>
    LiveTurn,
}

/// <summary>One spoken turn being captured.</summary>
public interface IOralCaptureSession : IAsyncDisposable
{
    /// <summary>The recogniser ended the turn early.</summary>
    event EventHandler<LiveRecognitionFailure>? Failed;

    /// <summary>Ends the turn and returns what was captured. Call once.</summary>
    Task<OralCapturedTurn> FinishAsync(CancellationToken ct);

    /// <summary>Waits for the turn to end, then finishes it.</summary>
    Task<OralCapturedTurn> ContinueAsync() => FinishAsync(CancellationToken.None);

    /// <summary>Drops the turn unfinished.</summary>
    void Cancel() => _ = DisposeAsync();
}
