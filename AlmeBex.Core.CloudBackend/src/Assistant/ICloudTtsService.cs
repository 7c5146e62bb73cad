/*
 * Declares text-to-speech: a configured flag and async synthesis of text into bytes.
 */
namespace AlmeBex.Core.CloudBackend.Assistant;

public interface ICloudTtsService
{
    bool IsConfigured { get; }

    Task<byte[]> SynthesizeAsync(string text, string voice, CancellationToken ct = default);
}
