namespace AlmeBex.Core.CloudBackend.Data.Blob;

public static class BlobStorageDownloads
{
    /// <summary>Copies the blob at <paramref name="blobPath"/> into <paramref name="destination"/>.</summary>
    public static async Task DownloadAsync(this IBlobStorageService blobs, string blobPath, Stream destination,
        CancellationToken ct = default)
    {
        await using var source = await blobs.DownloadAsync(blobPath, ct);
        await source.CopyToAsync(destination, ct);
    }
}
