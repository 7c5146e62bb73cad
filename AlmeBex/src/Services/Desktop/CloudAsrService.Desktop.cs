using Microsoft.Extensions.Logging;
using AlmeBex.Core.Ai;
using AlmeBex.Core.Models;
using AlmeBex.Core.Services;
using AlmeBex.Services;

namespace AlmeBex.Platforms.iOS;

/// <summary>
/// The rest of <see cref="CloudAsrService"/> (Platforms/iOS/CloudAsrService.cs uses no Apple API and is
/// built on the desktop too): each recorded take goes whole to the transcribe-audio edge function.
/// There is no live recognition and no local model.
/// </summary>
public partial class CloudAsrService
{
    public string RouteLabel => "cloud";

    public bool HonoursAiConsent => true;

    public bool MayFailOffline => true;

    public bool IsProcessingAvailable => _transcriber.IsConfigured;

    public bool IsListeningAvailable => false;

    public bool SupportsLiveRecognition => false;

    /// <summary>The rate of the desktop's recordings; the function takes any rate.</summary>
    public int Rate => 16000;

    public async Task<TranscriptResult> TranscribeAsync(string audioPath, string? language = null, CancellationToken ct = default)
    {
        var audio = await File.ReadAllBytesAsync(audioPath, ct);
        _logger.LogDebug("Transcribing {Bytes} bytes of {File} in the cloud", audio.Length, Path.GetFileName(audioPath));
        return await _transcriber.TranscribeAsync(audio, Path.GetFileName(audioPath), language ?? "zh", ct,
            disclosedAs: AiPurpose.Transcription);
    }

    public Task<ILiveAsrSession> StartLiveSessionAsync(LiveAsrOptions options, CancellationToken ct = default) =>
        throw new NotSupportedException("Cloud recognition has no live sessions; record a take instead.");

    public IReadOnlyList<WhisperModel> ListReadyModels() => [];

    public void PrepareClientFeatures() { }

    public Task InitAsync(WhisperModel model) => Task.CompletedTask;
}
