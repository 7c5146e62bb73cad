namespace AlmeBex.Services;

/// <summary>
/// Platform microphone and playback.
/// </summary>
public interface IAudioService
{
    bool CanRecord { get; }

    bool IsRecording { get; }

    Task<IRecordingSession> StartRecordingAsync(CancellationToken ct = default);

    void StopRecording();

    /// <summary>Length of the current (or last) recording.</summary>
    TimeSpan GetRecordingDuration();

    /// <summary>Releases and reopens the microphone after a capture fault.</summary>
    void ResetMicrophone();

    Task<IPlaybackSession> CreatePlaybackSession(string path);

    void StopPlayback();

    Task<double> GetDurationSecondsAsync(string path);

    /// <summary>Starts collecting input levels; a capture silent for <paramref name="issueTicks"/> counts as failed.</summary>
    void StartCaptureMonitor(long issueTicks);

    void StopCaptureMonitor();

    /// <summary>Restarts the silence window after a deliberate pause.</summary>
    void MarkCaptureMonitorResumed();

    /// <summary>The level samples collected since the last drain.</summary>
    IReadOnlyList<AudioLevelSample> DrainLevelSamples();

    /// <summary>True when the monitor saw the capture stop delivering audio.</summary>
    bool DrainLevelFailed();
}

/// <summary>One microphone level reading over <see cref="SampleDurationSeconds"/>.</summary>
public sealed record AudioLevelSample(
    double AveragePower,
    double SampleDurationSeconds,
    double Rms,
    double Zcr,
    double SpectralActivity);

/// <summary>A recording in progress.</summary>
public interface IRecordingSession : IAsyncDisposable
{
    /// <summary>Where the audio is written.</summary>
    string FilePath { get; }

    bool CanPause { get; }

    bool IsPaused { get; }

    bool CaptureFaulted { get; }

    /// <summary>Ends the recording and returns the path of the finished file.</summary>
    Task<string> StopAsync(CancellationToken ct = default);

    /// <summary>Abandons the recording; false when it had already ended.</summary>
    bool TryCancel();
}

/// <summary>A capture that can report input levels.</summary>
public interface IAudioLevelSource
{
    bool SupportsLevels { get; }
}

/// <summary>Playback of one audio file.</summary>
public interface IPlaybackSession : IAsyncDisposable
{
    bool IsPlaying { get; }

    double DurationSeconds { get; }

    double PositionSeconds { get; }

    Task PlayAsync();

    Task PauseAsync();

    Task SeekToAsync(double seconds);
}

/// <summary>Audio where there is no microphone or player: nothing records, nothing plays.</summary>
public sealed class NoOpAudioService : IAudioService
{
    public bool CanRecord => false;
    public bool IsRecording => false;

    public Task<IRecordingSession> StartRecordingAsync(CancellationToken ct = default) =>
        Task.FromException<IRecordingSession>(new PlatformNotSupportedException("No microphone."));

    public void StopRecording() { }
    public TimeSpan GetRecordingDuration() => TimeSpan.Zero;
    public void ResetMicrophone() { }

    public Task<IPlaybackSession> CreatePlaybackSession(string path) =>
        Task.FromException<IPlaybackSession>(new PlatformNotSupportedException("No audio output."));

    public void StopPlayback() { }
    public Task<double> GetDurationSecondsAsync(string path) => Task.FromResult(0d);
    public void StartCaptureMonitor(long issueTicks) { }
    public void StopCaptureMonitor() { }
    public void MarkCaptureMonitorResumed() { }
    public IReadOnlyList<AudioLevelSample> DrainLevelSamples() => [];
    public bool DrainLevelFailed() => false;
}
