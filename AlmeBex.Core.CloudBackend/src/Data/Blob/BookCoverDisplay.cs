namespace AlmeBex.Core.CloudBackend.Data.Blob;

/// <summary>
/// How a book's cover becomes an image a client can actually draw.
///
/// A book stores its cover as an object-storage path, persisted so the cover can be found
/// again after a restart. Storage BUCKETS are private, so that path is not a URL - a consumer
/// handed it directly has nothing it can render.
/// </summary>
public static class BookCoverDisplay
{
}
