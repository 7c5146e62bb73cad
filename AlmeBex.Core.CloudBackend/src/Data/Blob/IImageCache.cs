namespace AlmeBex.Core.CloudBackend.Data.Blob;

/// <summary>
/// Offline display cache for cover blobs. Display-only — never canonical; authority stays
/// on the server.
/// </summary>
public interface IImageCache
{
    /// <summary>
    /// Cache-first display: returns the local file path, downloading
    /// and caching on a miss so the next showing works offline; returns null when
    /// offline and uncached.
    /// </summary>
    Task<string?> GetDisplayUriAsync(string blobPath, CancellationToken ct = default);

    /// <summary>
    /// Display by cache version: the caller supplies the row's version, which is part of
    /// the cache key, so a changed version re-downloads rather than serving stale bytes.
    /// </summary>
    Task<string?> GetDisplayUriAsync(string blobPath, string? version,
        CancellationToken ct = default);

    /// <summary>
    /// Warm-before-offline: fetch and cache each path; idempotent per path. Returns
    /// how many were newly cached.
    /// </summary>
    Task<int> WarmAsync(IReadOnlyCollection<string> blobPaths, CancellationToken ct = default);

    /// <summary>
    /// Shrinks the cache via LRU. Returns bytes reclaimed.
    /// </summary>
    Task<long> PruneAsync(CancellationToken ct = default);
}

/// <summary>Faults the cover cache distinguishes.</summary>
public enum ImageCacheFault
{
    /// <summary>The destination already exists: a concurrent caller won the
    /// temp-then-rename race. Never a durability claim.</summary>
    DestinationBusy,

    /// <summary>OS-reported out of disk space — never treated as a cache miss.</summary>
    OutOfSpace,

    /// <summary>The cache location cannot be written.</summary>
    Unwritable,

    /// <summary>The cached copy could not be trusted, so the display fell back to the server.</summary>
    FallbackUsed,
}
