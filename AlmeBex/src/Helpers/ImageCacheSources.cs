using AlmeBex.Core.CloudBackend.Data.Blob;

namespace AlmeBex.Helpers;

public static class ImageCacheSources
{
    /// <summary>
    /// The cache's display copy of <paramref name="blobPath"/> as an image control takes it: the cache answers a
    /// local file path, which becomes a file URI; any other answer (a link, or null) is returned as it is.
    /// </summary>
    public static async Task<string?> GetImageSourceAsync(this IImageCache cache, string blobPath, CancellationToken ct = default)
    {
        var uri = await cache.GetDisplayUriAsync(blobPath, ct);
        return uri is not null && Path.IsPathRooted(uri) ? new Uri(uri).AbsoluteUri : uri;
    }
}
