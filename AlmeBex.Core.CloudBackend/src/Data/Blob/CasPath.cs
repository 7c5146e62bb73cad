using System.Security.Cryptography;

namespace AlmeBex.Core.CloudBackend.Data.Blob;

/// <summary>
/// A content-addressed blob path, <c>{container}/md5/{hash}{ext}</c>: the same bytes always land on
/// the same object, so a retried or repeated upload is harmless.
/// </summary>
public readonly record struct CasPath(string BlobPath)
{
    public static CasPath ComputeFor(string containerPath, byte[] bytes, string? contentType)
    {
        var hash = Convert.ToHexStringLower(MD5.HashData(bytes));
        return new($"{containerPath.TrimEnd('/')}/md5/{hash}{Extension(contentType)}");
    }

    private static string Extension(string? contentType) => contentType?.Split(';')[0].Trim().ToLowerInvariant() switch
    {
        "image/jpeg" or "image/jpg" => ".jpg",
        "image/png" => ".png",
        "image/webp" => ".webp",
        "application/pdf" => ".pdf",
        "audio/wav" or "audio/x-wav" => ".wav",
        "audio/mp4" or "audio/m4a" => ".m4a",
        "audio/webm" => ".webm",
        "audio/ogg" or "audio/opus" => ".opus",
        _ => "",
    };
}
