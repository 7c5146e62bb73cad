using AlmeBex.Services.Editing;

namespace AlmeBex.Helpers;

/// <summary>Reads page photos for this session: from the image cache's copy, else from blob storage.</summary>
public sealed class SessionPhotoStore(EditorAppContext app)
{
    /// <summary>The image cache's copy of the photo, or null when it holds none.</summary>
    public async Task<byte[]?> GetPhotoAsync(string blobPath)
    {
        var uri = await app.ImageCache.GetDisplayUriAsync(blobPath);
        var file = uri is null ? null : Uri.TryCreate(uri, UriKind.Absolute, out var u) && u.IsFile ? u.LocalPath : uri;
        return file is not null && File.Exists(file) ? await File.ReadAllBytesAsync(file) : null;
    }

    /// <summary>The photo downloaded from blob storage (and kept on the device), or null when storage has none.</summary>
    public async Task<byte[]?> GetImageAsync(string blobPath)
    {
        if (!await app.Blobs.ExistsAsync(blobPath)) return null;
        await using var stream = await app.Blobs.DownloadAsync(blobPath);
        using var bytes = new MemoryStream();
        await stream.CopyToAsync(bytes);
        var image = bytes.ToArray();
        LocalImageStore.Keep(blobPath, image);
        return image;
    }
}
