using AlmeBex.Core.CloudBackend.Data.Blob;

namespace AlmeBex.Helpers;

/// <summary>
/// Page photos: each is uploaded to blob storage (under the folder the editor names) and kept in a
/// folder on the device by its blob path, so it can be read again without a download.
/// </summary>
public static class LocalImageStore
{
    private static IBlobStorageService? _blobs;
    private static Func<Task<string>>? _container;
    private static string _folder = Path.Combine(Path.GetTempPath(), "almebex-page-images");

    /// <summary>Names the storage and the blob folder the next photos go to.</summary>
    public static void Configure(IBlobStorageService blobs, Func<Task<string>> container, string folder)
    {
        _blobs = blobs;
        _container = container;
        _folder = folder;
    }

    /// <summary>Uploads a page photo and returns its blob path.</summary>
    public static async Task<string> SavePageImageAsync(byte[] image)
    {
        if (_blobs is null || _container is null) throw new InvalidOperationException("No storage for page photos.");
        using var content = new MemoryStream(image);
        var blobPath = await _blobs.UploadAsync(await _container(), $"{Guid.NewGuid():N}.png", content, "image/png");
        Keep(blobPath, image);
        return blobPath;
    }

    /// <summary>The photo kept on the device for a blob path, or null.</summary>
    public static byte[]? GetPageImage(string blobPath)
    {
        var file = FileFor(blobPath);
        return File.Exists(file) ? File.ReadAllBytes(file) : null;
    }

    /// <summary>Keeps a photo read from storage on the device.</summary>
    public static void Keep(string blobPath, byte[] image)
    {
        var file = FileFor(blobPath);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, image);
    }

    private static string FileFor(string blobPath) =>
        Path.Combine(_folder, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(blobPath))));
}
