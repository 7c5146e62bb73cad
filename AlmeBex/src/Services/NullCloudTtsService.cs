using AlmeBex.Core.CloudBackend.Assistant;

namespace AlmeBex.Services;

/// <summary>Cloud speech where none is set up: never configured, synthesizes nothing.</summary>
public sealed class NullCloudTtsService : ICloudTtsService
{
    public bool IsConfigured => false;

    public Task<byte[]> SynthesizeAsync(string text, string voice, CancellationToken ct = default) =>
        Task.FromResult(Array.Empty<byte>());
}
