namespace AlmeBex.Core.CloudBackend.Data.Blob;

/// <summary>Failure categories that stay explicit, never a single opaque blob message.</summary>
public enum BlobErrorCategory
{
    Unknown,

    /// <summary>Cover or payload over the storage cap.</summary>
    TooLarge,

    /// <summary>
    /// Covers the 403 RLS denial from Supabase Storage.
    /// </summary>
    NotAuthorized,
    Transient,
}
