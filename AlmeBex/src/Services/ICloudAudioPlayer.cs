namespace AlmeBex.Services;

/// <summary>Plays synthesized (cloud) speech, one clip at a time.</summary>
public interface ICloudAudioPlayer
{
    bool IsPlaying { get; }

    event EventHandler PlayingChanged;

    /// <summary>Plays <paramref name="audio"/> to the end, or until stopped or cancelled.</summary>
    Task PlayAsync(byte[] audio, CancellationToken ct);

    void Stop();

    /// <summary>Holds the clip playing now where it is, until <see cref="Resume"/>.</summary>
    void Pause();

    void Resume();
}
