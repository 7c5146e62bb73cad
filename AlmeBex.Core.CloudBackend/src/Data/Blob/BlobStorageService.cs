using Supabase.Storage;
using Supabase.Storage.Exceptions;

namespace AlmeBex.Core.CloudBackend.Data.Blob;

/// <summary>What kind of failure an upload or download produced.</summary>
public enum BlobErrorCategory
{
    NotFound,
    Unauthorized,

    /// <summary>
    /// Covers the 403 RLS denial from Supabase Storage.
    /// </summary>
    Forbidden,
    RateLimited,
    Timeout,
    Network,
    Validation,
    CorruptResponse,
    ChecksumMismatch,
    SignedUrlExpired,
    ServerError,
    Unknown,

    /// <summary>Cover or payload over the storage cap.</summary>
    TooLarge,
    Transient,
}

/// <summary>Thrown when a blob operation fails. Carries a category so feature services
/// can decide retry vs. user-action-required without string matching.</summary>
public sealed class BlobStorageException : Exception
{
    public BlobErrorCategory Category { get; }
    /// <summary>
    /// StatusCode is nullable, so callers should branch on Category rather than expect an HTTP
    /// status to be present.
    /// </summary>
    public int? StatusCode { get; }
}
