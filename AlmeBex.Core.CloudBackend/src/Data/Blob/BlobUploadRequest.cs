namespace AlmeBex.Core.CloudBackend.Data.Blob;

/// <summary>Who may read an uploaded object.</summary>
public enum BlobPublishAccess
{
    /// <summary>Only signed-in members of the owner's family, through signed links.</summary>
    AuthenticatedOwner,
}

/// <summary>Where an upload should go: the bucket, the object's name in it and its content type.</summary>
public sealed record BlobUploadRequest
{
    public required string Bucket { get; init; }
    public required string ObjectPath { get; init; }
    public string ContentType { get; init; } = "application/octet-stream";
    public BlobPublishAccess PublishAccess { get; init; } = BlobPublishAccess.AuthenticatedOwner;
}

/// <summary>Where an upload landed: the blob path (<c>{bucket}/…</c>), the name asked for and the size.</summary>
public sealed record StorageUploadResult(string StoragePath, string ObjectPath, long Length);

/// <summary>Writes an upload's bytes into the stream it is handed.</summary>
public delegate Task BlobContentWriter(BlobUploadRequest request, Stream content, CancellationToken ct);
