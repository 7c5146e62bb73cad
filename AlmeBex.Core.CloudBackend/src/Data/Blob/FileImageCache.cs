using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Connectivity;

namespace AlmeBex.Core.CloudBackend.Data.Blob;

public sealed partial class FileImageCache : IImageCache
{
    private readonly IBlobStorageService _blobs;
    private readonly IConnectivity _connectivity;
    private readonly ILogger<FileImageCache> _logger;
    private readonly string _root;
    private readonly long _budgetBytes;

    /// <summary>
    /// 300 × 1024 × 1024 = 314,572,800 bytes, and the L suffix keeps the arithmetic in long.
    /// </summary>
    public const long DefaultBudgetBytes = 300L * 1024 * 1024;
    private static readonly TimeSpan FallbackUrlValidity = TimeSpan.FromHours(1);
    private const int PublishAttempts = 3;
    private static readonly TimeSpan PublishRetryDelay;

    public FileImageCache(IBlobStorageService blobs, IConnectivity connectivity,
        ILogger<FileImageCache> logger, string cacheRoot, long budgetBytes = DefaultBudgetBytes)
    {
        _blobs = blobs;
        _connectivity = connectivity;
        _logger = logger;
        _root = cacheRoot;
        _budgetBytes = budgetBytes;
        CreateCacheDirectory();
    }

    // One SemaphoreSlim per cache key serializes the check-fetch-verify-write sequence,
    // so concurrent requests for the same entry never overwrite or read a half-written file.
    private sealed class Gate
    {
        public readonly SemaphoreSlim Semaphore = new(1, 1);
        // How many callers are currently holding OR waiting on this gate. Guarded by
        // `_gates`'s lock (taken around every increment/decrement), not by `Semaphore`.
        public int Holders;
    }

    private readonly Dictionary<string, Gate> _gates = new();

    /// <summary>Releases a key's gate and drops it once no caller holds or waits on it.</summary>
    private sealed class Releaser : IDisposable
    {
        private FileImageCache? _owner;
        private string _key;
        private Gate? _gate;
        private bool _done;

        public Releaser(FileImageCache owner, string key, Gate gate)
        {
            _owner = owner;
            _key = key;
            _gate = gate;
        }

        public void Dispose()
        {
            // _done makes a second Dispose a no-op instead of releasing the semaphore twice.
            if (_done) return;
            _done = true;
            // The release and decrement share the lock used for the increment, so an entry is
            // removed only after its last holder or waiter leaves.
            lock (_owner!._gates)
            {
                _gate!.Semaphore.Release();
                if (--_gate.Holders == 0) _owner._gates.Remove(_key);
            }
        }
    }

    private async Task<IDisposable> AcquireGateAsync(string key, CancellationToken ct)
    {
        Gate gate;
        lock (_gates)
        {
            if (!_gates.TryGetValue(key, out gate!))
                _gates[key] = gate = new Gate();
            gate.Holders++; // counted before we block, under the same lock - a joiner
            // arriving while we wait below will still find (and keep) this entry
        }
        try { await gate.Semaphore.WaitAsync(ct); }
        catch
        {
            lock (_gates)
            {
                if (--gate.Holders == 0) _gates.Remove(key);
            }
            throw;
        }
        return new Releaser(this, key, gate);
    }

    /// <summary>Returns the local path of a verified cached copy of the blob at `blobPath`
    /// for `version`, downloading it when needed. Single-flight per cache key.</summary>
    private async Task<string> EnsureOfflineCacheAsync(string blobPath, string version, CancellationToken ct)
    {
        string key = FileCache.VersionedFileName(blobPath, version);

        // Fast path before taking the gate: an already verified entry returns immediately.
        string local = System.IO.Path.Combine(_root, key);
        if (VerifyIntegrity(local)) { Touch(local); return local; }

        using var gate = await AcquireGateAsync(key, ct);
        // A pending file left by an earlier, interrupted attempt is removed only under the gate,
        // where no other download of this key can be publishing it.
        if (System.IO.File.Exists(WritePendingPath(local)))
        {
            try { System.IO.File.Delete(WritePendingPath(local)); } catch { }
        }
        // Re-check after winning the gate: a prior holder may already have written this entry.
        if (VerifyIntegrity(local)) { Touch(local); return local; }
        // A fresh GUID per attempt keeps two downloads from sharing a temp file.
        string temp = System.IO.Path.Combine(_root, $"{key}.downloading.{Guid.NewGuid():N}");
        await _blobs.DownloadToFileAsync(blobPath, temp, ct);
        string pending = WritePendingPath(local);
        // The old entry is removed before the new copy is verified, so a failed check leaves this
        // key with no cached file.
        if (System.IO.File.Exists(local)) System.IO.File.Delete(local);
        System.IO.File.Move(temp, pending);

        // Verify the downloaded file before it replaces the cached entry.
        if (!VerifyIntegrity(pending))
        {
            System.IO.File.Delete(pending);
            throw new ImageCacheException(ImageCacheFault.FallbackUsed, "Local cache integrity verification failed.");
        }

        // Remove cached copies of other versions of the same blob.
        EvictOtherVersions(blobPath, key);
        // overwrite: true replaces anything written to local since the earlier delete.
        File.Move(pending, local, overwrite: true);
        Touch(local);

        // Eviction runs only after the new entry is in place and touched, while the gate is still
        // held.
        Evict();
        return local;
    }
}

public sealed class ImageCacheException : Exception
{
    public ImageCacheFault Fault { get; }

    public ImageCacheException(ImageCacheFault fault, string message) : base(message) => Fault = fault;
}
