namespace AlmeBex.Core.CloudBackend.Data.Blob;

/// <summary>Blob storage under <c>blobs/{family}/{user}/…</c> via Supabase Storage — a 403
/// is an RLS denial to handle.</summary>
public interface IBlobStorageService
{
    /// <param name="containerPath">
    /// The book container path — the single source of book paths.
    /// </param>
    Task<string> UploadAsync(string containerPath, Stream content, string contentType,
        CancellationToken ct = default);
    /// <summary>
    /// Uploads under a caller-chosen name, replacing what is there, and returns the blob path
    /// (<c>{container}/{path}</c>).
    /// </summary>
    Task<string> UploadAsync(string container, string path, Stream content, string contentType,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Uploads the bytes <paramref name="write"/> produces at their content-addressed path in the
    /// request's bucket. <paramref name="recordIntent"/> learns that path before the bytes are sent.
    /// </summary>
    Task<StorageUploadResult> UploadAsync(BlobUploadRequest request, Action<StorageUploadResult>? recordIntent,
        BlobContentWriter write, CancellationToken ct = default);
    /// <summary>
    /// blobPath is the string UploadAsync returned, not the container path. The caller disposes the
    /// returned stream.
    /// </summary>
    Task<Stream> DownloadAsync(string blobPath, CancellationToken ct = default);
    Task<string> GetSignedUrlAsync(string blobPath, TimeSpan validity,
        CancellationToken ct = default);
    Task DeleteAsync(string blobPath, CancellationToken ct = default);
    Task<bool> ExistsAsync(string blobPath, CancellationToken ct = default);
}
