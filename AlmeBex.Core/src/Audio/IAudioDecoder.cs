using AlmeBex.Core.Audio.Pitch;

namespace AlmeBex.Core.Audio;

/// <summary>Decodes recordings into mono float PCM.</summary>
public interface IAudioDecoder
{
    Task<PcmAudio> DecodeFileAsync(string path, CancellationToken ct = default);

    /// <summary>Decodes a finished oral turn for upload; null when it is too long to send whole or can't be read.</summary>
    Task<PcmAudio?> TryDecodePreparedPauseAudioAsync(string path, CancellationToken ct = default);
}
