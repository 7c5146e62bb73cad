namespace AlmeBex.Services;

/// <summary>Where the read-aloud speaker is in the current utterance.</summary>
public enum SpeechStatus
{
    Idle,
    Speaking,
    Paused,
}

/// <summary>Read Aloud's voice: the device voice, upgraded to the online voice where it can.</summary>
public interface IReadAloudSpeaker
{
    /// <summary>An utterance can be spoken at all (device voice or online voice).</summary>
    bool HasSpeech { get; }

    /// <summary>A miss on the device can still be answered with online audio.</summary>
    bool CanSpeakOnline { get; }

    SpeechStatus Status { get; }

    /// <summary>Seconds spoken of the current utterance.</summary>
    double PositionSeconds { get; }

    /// <summary>Expected length of the current utterance, in seconds; 0 when unknown.</summary>
    double TotalSeconds { get; }

    /// <param name="resolvedVoiceId">A device voice the user picked; null for the automatic voice.</param>
    Task SpeakAsync(string text, string? resolvedVoiceId, double rate, CancellationToken ct);

    void Stop();
    void Pause();
    void Resume();
}
