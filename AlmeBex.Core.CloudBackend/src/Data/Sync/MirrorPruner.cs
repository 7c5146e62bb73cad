using AlmeBex.Core.CloudBackend.Data.LocalMirror;

namespace AlmeBex.Core.CloudBackend.Data.Sync;

/// <summary>
/// Removes a device's mirrored readings once they age out of the local window.
/// </summary>
public static class MirrorPruner
{
    /// <summary>Deletes the mirrored sessions that started at or before <paramref name="cutoff"/>; returns how many.</summary>
    public static async Task<int> PruneSessionsAsync(ILocalMirror mirror, DateTimeOffset cutoff, CancellationToken ct = default)
    {
        var old = await mirror.GetAllSessionsAsync(null, cutoff, ct).ConfigureAwait(false);
        return old.Count == 0 ? 0 : await mirror.DeleteSessionsAsync(old.Select(s => s.Id).ToList(), ct).ConfigureAwait(false);
    }
}
