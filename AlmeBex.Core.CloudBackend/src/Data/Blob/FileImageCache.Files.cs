using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

namespace AlmeBex.Core.CloudBackend.Data.Blob;

public sealed partial class FileImageCache
{
    public Task<string?> GetDisplayUriAsync(string blobPath, CancellationToken ct = default) =>
        GetDisplayUriAsync(blobPath, null, ct);

    /// <summary>
    /// A verified cached copy is served even offline. Online, a miss is downloaded into the cache;
    /// when that fails the display falls back to a signed URL.
    /// </summary>
    public async Task<string?> GetDisplayUriAsync(string blobPath, string? version, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(blobPath)) return null;
        var local = Path.Combine(_root, FileCache.VersionedFileName(blobPath, version ?? ""));
        if (VerifyIntegrity(local))
        {
            Touch(local);
            return local;
        }
        if (!_connectivity.IsOnline) return null;
        try
        {
            return await EnsureOfflineCacheAsync(blobPath, version ?? "", ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "image cache could not store {BlobPath}; showing it from the server", blobPath);
            return await _blobs.GetSignedUrlAsync(blobPath, FallbackUrlValidity, ct);
        }
    }

    public async Task<int> WarmAsync(IReadOnlyCollection<string> blobPaths, CancellationToken ct = default)
    {
        var cached = 0;
        foreach (var blobPath in blobPaths.Where(p => !string.IsNullOrEmpty(p)).Distinct())
        {
            if (!_connectivity.IsOnline) break;
            if (VerifyIntegrity(Path.Combine(_root, FileCache.VersionedFileName(blobPath, "")))) continue;
            try
            {
                await EnsureOfflineCacheAsync(blobPath, "", ct);
                cached++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "image cache could not warm {BlobPath}", blobPath);
            }
        }
        return cached;
    }

    public Task<long> PruneAsync(CancellationToken ct = default) => Task.FromResult(Evict());

    private void CreateCacheDirectory() => Directory.CreateDirectory(_root);

    private static string WritePendingPath(string local) => local + ".pending";

    /// <summary>A cached copy counts when it is there and not empty.</summary>
    private static bool VerifyIntegrity(string path)
    {
        var file = new FileInfo(path);
        return file.Exists && file.Length > 0;
    }

    /// <summary>Marks the entry as just used; eviction drops the least recently used first.</summary>
    private static void Touch(string path)
    {
        try { File.SetLastAccessTimeUtc(path, DateTime.UtcNow); }
        catch (IOException) { }
    }

    private void EvictOtherVersions(string blobPath, string key)
    {
        foreach (var file in Directory.EnumerateFiles(_root, FileCache.Prefix(blobPath) + ".*"))
        {
            var name = Path.GetFileName(file);
            if (name != key && !IsInFlight(name)) TryDelete(file);
        }
    }

    /// <summary>A download or a verified copy waiting to be published, not a cache entry.</summary>
    private static bool IsInFlight(string name) =>
        name.Contains(".downloading.", StringComparison.Ordinal) || name.EndsWith(".pending", StringComparison.Ordinal);

    /// <summary>Deletes least recently used entries until the cache fits its budget; returns the bytes freed.</summary>
    private long Evict()
    {
        var files = new DirectoryInfo(_root).EnumerateFiles()
            .Where(f => !IsInFlight(f.Name))
            .OrderBy(f => f.LastAccessTimeUtc)
            .ToList();
        var total = files.Sum(f => f.Length);
        long freed = 0;
        foreach (var file in files)
        {
            if (total - freed <= _budgetBytes) break;
            if (TryDelete(file.FullName)) freed += file.Length;
        }
        return freed;
    }

    private bool TryDelete(string path)
    {
        try
        {
            File.Delete(path);
            return true;
        }
        catch (IOException ex)
        {
            _logger.LogDebug(ex, "image cache could not delete {Path}", path);
            return false;
        }
    }
}

/// <summary>Cache file names: one prefix per blob, one file per version of it.</summary>
internal static class FileCache
{
    public static string Prefix(string blobPath) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(blobPath)))[..32];

    public static string VersionedFileName(string blobPath, string version) =>
        $"{Prefix(blobPath)}.{Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(version)))[..16]}{Path.GetExtension(blobPath)}";
}

internal static class BlobStorageFileExtensions
{
    /// <summary>Downloads a blob into a new local file.</summary>
    public static async Task DownloadToFileAsync(this IBlobStorageService blobs, string blobPath, string file, CancellationToken ct)
    {
        await using var source = await blobs.DownloadAsync(blobPath, ct);
        await using var target = File.Create(file);
        await source.CopyToAsync(target, ct);
    }
}
