using Microsoft.Extensions.Logging;
using Supabase;
using Supabase.Storage;
using Supabase.Storage.Exceptions;

namespace AlmeBex.Core.CloudBackend.Data.Blob;

/// <summary>
/// Backend parity: production implementation of the shared
/// `IBlobStorageService` contract against Supabase Storage. Blob paths take
/// the form `{container}/{natural-key}`: the container segment selects the
/// bucket and the remainder is the object name inside it.
///
/// Threading: every method accepts a <see cref="CancellationToken"/>.
/// </summary>
public sealed class SupabaseBlobStorage : IBlobStorageService
{
    private readonly Supabase.Client _supabase;
    private readonly ILogger<SupabaseBlobStorage> _logger;

    public SupabaseBlobStorage(Supabase.Client supabase, ILogger<SupabaseBlobStorage> logger)
    {
        _supabase = supabase;
        _logger = logger;
    }

    public Task WriteAsync(string blobPath, byte[] bytes, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(blobPath);
        ArgumentNullException.ThrowIfNull(bytes);
        ct.ThrowIfCancellationRequested();
        // Both resolvers throw ArgumentException when the path has no slash, so a bare container
        // name never reaches Storage.
        var bucket = ResolveBucket(blobPath);
        var objectName = ResolveObjectName(blobPath);

        // Supabase.Storage `Upload(byte[], path, options)` defaults to
        // upsert=false, which turns a natural-key retry into 409 Conflict. Keep the
        // blob-path contract idempotent for durable-enqueue retries.
        var options = new Supabase.Storage.FileOptions { Upsert = true };
        return _supabase
            .Storage.From(bucket)
            .Upload(bytes, objectName, options);
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage(
        "Major Code Smell",
        "S2486:Generic exceptions should be ignored",
        Justification =
            "Supabase.Storage's DownloadState.ThrowIfError sets a private Exception field but only raises on `Failure` state — when state is `Aborted` or `Unknown`, the underlying JsonException is silently swallowed and the method returns null. Callers will see a `FileNotFoundException`, which is the domain signal anyway — logging at warning + Debug-level cause keeps the operational signal while preserving the real cause in the exception chain.")]
    public async Task<Stream> DownloadAsync(string blobPath, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(blobPath);
        var bucket = ResolveBucket(blobPath);
        var objectName = ResolveObjectName(blobPath);
        try
        {
            var bytes = await _supabase
                .Storage.From(bucket)
                .Download(objectName, (EventHandler<float>?)null);
            // Download takes no token, so cancellation is only observed once the bytes are back;
            // the downloaded result is then dropped rather than returned.
            ct.ThrowIfCancellationRequested();
            if (bytes == null)
            {
                _logger.LogWarning(
                    "supabase download returned null for blob {Bucket}/{Object} (likely missing or deserialization issue)",
                    bucket,
                    objectName);
                throw new FileNotFoundException(
                    $"blob not found at {bucket}/{objectName}",
                    objectName);
            }
            // The stream wraps the downloaded array without copying it, and writable: false keeps
            // callers from altering it.
            return new MemoryStream(bytes, writable: false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation passes through untranslated; otherwise the catch-all below would report
            // it as a missing blob.
            throw;
        }
        catch (FileNotFoundException)
        {
            // Rethrown as is so the catch-all below does not log it a second time and wrap it in
            // another FileNotFoundException.
            throw;
        }
#pragma warning disable CA1031 // SDK throws non-typed exceptions for 404; translate to FileNotFoundException.
        catch (Exception ex)
#pragma warning restore CA1031
        {
            // Every other failure surfaces as FileNotFoundException. The message goes to Warning,
            // the full exception goes to Debug, and it is kept as InnerException.
            _logger.LogWarning(
                "supabase storage download flagged as missing for blob {Bucket}/{Object}: {Error}",
                bucket,
                objectName,
                ex.Message);
            _logger.LogDebug(
                ex,
                "supabase storage download underlying exception for blob {Bucket}/{Object}",
                bucket,
                objectName);
            throw new FileNotFoundException(
                $"blob not found at {bucket}/{objectName}",
                objectName,
                ex);
        }
    }

    /// <summary>
    /// Existence probe via Supabase.Storage <c>list</c> on the object's parent
    /// folder, filtered by the object's file name. The returned
    /// <see cref="FileObject"/> entries carry folder-relative names, so we check
    /// that the returned set contains that exact name.
    /// </summary>
    public async Task<bool> ExistsAsync(string blobPath, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(blobPath);
        var bucket = ResolveBucket(blobPath);
        var objectName = ResolveObjectName(blobPath);
        ct.ThrowIfCancellationRequested();

        // Example: object md5/ab.png lists folder md5 and searches for ab.png. A name with no
        // slash lists the bucket root with an empty folder.
        var lastSlash = objectName.LastIndexOf('/');
        var folder = lastSlash < 0 ? string.Empty : objectName[..lastSlash];
        var name = lastSlash < 0 ? objectName : objectName[(lastSlash + 1)..];
        try
        {
            var results = await _supabase
                .Storage.From(bucket)
                .List(folder, new SearchOptions { Search = name, Limit = ExistsProbeLimit });
            if (results == null)
            {
                return false;
            }

            // Only an exact, case-sensitive name match counts; any other entry the search returns
            // is ignored.
            return results.Any(entry => string.Equals(entry.Name, name, StringComparison.Ordinal));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Any listing failure reads as absent, so false means either missing or unreachable.
            // Only cancellation escapes.
            _logger.LogWarning(
                ex,
                "supabase storage search failed for blob {Bucket}/{Object} - reporting absent",
                bucket,
                objectName);
            return false;
        }
    }

    public async Task<string> GetSignedUrlAsync(string blobPath, TimeSpan validity, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(blobPath);
        var bucket = ResolveBucket(blobPath);
        var objectName = ResolveObjectName(blobPath);
        // Rounded up so a fractional validity never shortens the link: 1.2 s becomes 2, while zero
        // stays 0.
        var seconds = (int)Math.Ceiling(validity.TotalSeconds);
        ct.ThrowIfCancellationRequested();
        try
        {
            var signed = await _supabase
                .Storage.From(bucket)
                .CreateSignedUrl(objectName, seconds);
            // A null or empty URL counts as a failure. Its InvalidOperationException is caught
            // below, logged and wrapped again with the blob path.
            if (string.IsNullOrEmpty(signed))
            {
                throw new InvalidOperationException(
                    $"supabase createSignedUrl returned empty url for {bucket}/{objectName}");
            }
            return signed;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "supabase storage createSignedUrl failed for blob {Bucket}/{Object}",
                bucket,
                objectName);
            throw new InvalidOperationException(
                $"signed URL creation failed for blob path '{blobPath}'",
                ex);
        }
    }

    /// <summary>
    /// Uploads the content at its content-addressed path and returns that path.
    /// The upload is an upsert, so a concurrent writer of the same bytes is
    /// benign; transient failures are retried up to <see cref="MaxAttempts"/>
    /// times before the last error propagates.
    /// </summary>
    public async Task<string> UploadAsync(string containerPath, Stream content, string? contentType, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(containerPath);
        ArgumentNullException.ThrowIfNull(content);

        byte[] bytes;
        if (content is MemoryStream ms && ms.TryGetBuffer(out var seg))
        {
            // Copies only the used region of the buffer. The backing array can be longer than
            // Count, and trailing capacity would change both the hash and the upload.
            bytes = seg.Array![seg.Offset..(seg.Offset + seg.Count)];
        }
        else
        {
            using var copy = new MemoryStream();
            await content.CopyToAsync(copy, ct);
            bytes = copy.ToArray();
        }

        // The path is derived from the bytes, so a retry or a second writer with the same content
        // lands on the same object.
        var blobPath = CasPath.ComputeFor(containerPath, bytes, contentType).BlobPath;
        var objectName = ResolveObjectName(blobPath);
        // The loop has no exit condition. Each pass either returns or, on the third failure, lets
        // the exception escape because the filter no longer matches.
        for (var attempt = 1; ; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                _ = await _supabase
                    .Storage.From(ResolveBucket(blobPath))
                    .Upload(bytes, objectName, new Supabase.Storage.FileOptions { Upsert = true });
                return blobPath;
            }
            catch (Exception ex) when (ex is not OperationCanceledException && attempt < MaxAttempts)
            {
                // Attempts 1 and 2 are logged and retried at once with no delay. The filter never
                // catches cancellation.
                _logger.LogWarning(
                    ex,
                    "PutAsync upload failed for container {Container} at {BlobPath} on attempt {Attempt}",
                    containerPath,
                    blobPath,
                    attempt);
            }
        }
    }

    /// <summary>
    /// Uploads to the given name in the container (an upsert) and returns its blob path,
    /// <c>{container}/{path}</c>.
    /// </summary>
    public async Task<string> UploadAsync(string container, string path, Stream content, string contentType,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(content);
        using var copy = new MemoryStream();
        await content.CopyToAsync(copy, cancellationToken);
        var blobPath = $"{container.TrimEnd('/')}/{path.TrimStart('/')}";
        await WriteAsync(blobPath, copy.ToArray(), cancellationToken);
        return blobPath;
    }

    /// <summary>
    /// Buffers what <paramref name="write"/> produces, names it by its content in the request's
    /// bucket, tells <paramref name="recordIntent"/> the path, then uploads it (an upsert).
    /// </summary>
    public async Task<StorageUploadResult> UploadAsync(BlobUploadRequest request, Action<StorageUploadResult>? recordIntent,
        BlobContentWriter write, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        using var buffer = new MemoryStream();
        await write(request, buffer, ct);
        var bytes = buffer.ToArray();
        var blobPath = CasPath.ComputeFor(request.Bucket, bytes, request.ContentType).BlobPath;
        var result = new StorageUploadResult(blobPath, request.ObjectPath, bytes.Length);
        recordIntent?.Invoke(result);
        await WriteAsync(blobPath, bytes, ct);
        return result;
    }

    public async Task DeleteAsync(string blobPath, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(blobPath);
        ct.ThrowIfCancellationRequested();
        await _supabase.Storage.From(ResolveBucket(blobPath)).Remove(ResolveObjectName(blobPath));
    }

    // Bound the existence probe to a small limit: the listing is filtered by
    // the exact file name, so it returns at most a handful of rows.
    private const int ExistsProbeLimit = 10;

    // Bound transient network failures during the upload retry loop inside
    // PutAsync.
    private const int MaxAttempts = 3;

    /// <summary>
    /// Container-relative blob path, e.g. `image/md5/&lt;hash&gt;.png`
    /// → bucket <c>image</c> : object <c>md5/&lt;hash&gt;.png</c>.
    /// Splits at the required container segment (first `/`). Container routing preserved.
    /// </summary>
    private static string ResolveBucket(string blobPath)
    {
        // Splits at the first slash, so any deeper segments stay in the object name.
        var slash = blobPath.IndexOf('/', StringComparison.Ordinal);
        if (slash < 0)
        {
            throw new ArgumentException(
                $"blob path '{blobPath}' must be of form {{container}}/{{natural-key}}",
                nameof(blobPath));
        }
        return blobPath[..slash];
    }

    private static string ResolveObjectName(string blobPath)
    {
        var slash = blobPath.IndexOf('/', StringComparison.Ordinal);
        if (slash < 0)
        {
            throw new ArgumentException(
                $"blob path '{blobPath}' must be of form {{container}}/{{natural-key}}",
                nameof(blobPath));
        }
        return blobPath[(slash + 1)..];
    }
}
