using AlmeBex.Core.Models;
using AlmeBex.Core.Services;

namespace AlmeBex.Services;

/// <summary>
/// Speech recognition for recorded takes and, where the engine supports it, live sessions.
/// </summary>
public interface IAsrService
{
    bool IsAvailable { get; }

    /// <summary>Short name of the recogniser route (on-device, cloud...), for the oral turn indicator.</summary>
    string RouteLabel { get; }

    /// <summary>True when transcription is metered AI and so waits on the AI consent.</summary>
    bool HonoursAiConsent { get; }

    /// <summary>True when the engine can fail for want of a network.</summary>
    bool MayFailOffline { get; }

    /// <summary>Recorded takes can be transcribed now.</summary>
    bool IsProcessingAvailable { get; }

    /// <summary>Live listening can start now.</summary>
    bool IsListeningAvailable { get; }

    bool SupportsLiveRecognition { get; }

    /// <summary>Sample rate (Hz) of the audio the engine records and decodes.</summary>
    int Rate { get; }

    Task<TranscriptResult> TranscribeAsync(string audioPath, string? language = null, CancellationToken ct = default);

    Task<ILiveAsrSession> StartLiveSessionAsync(LiveAsrOptions options, CancellationToken ct = default);

    /// <summary>Local Whisper models already on this device.</summary>
    IReadOnlyList<WhisperModel> ListReadyModels();

    /// <summary>Prepares what the engine needs before the first take (no model load).</summary>
    void PrepareClientFeatures();

    /// <summary>Loads <paramref name="model"/> so the first take doesn't wait for it.</summary>
    Task InitAsync(WhisperModel model);
}

/// <summary>An ASR engine that reports whether it works online.</summary>
public interface IStatusReportingAsrService : IAsrService
{
    bool IsOnline { get; }
}

/// <summary>An ASR engine that can stream the microphone into a live session.</summary>
public interface ILiveAsrService : IAsrService
{
    /// <summary>True when a live session also saves its audio.</summary>
    bool LiveProducesRecording { get; }
}
