using Windows.Storage;

namespace AlmeBex.Helpers;

/// <summary>The app's own sub-folders of its local data folder.</summary>
public enum Folders
{
    Quotes,
}

public static class FileManager
{
    /// <summary>The named sub-folder of the local data folder, made on first use.</summary>
    public static async Task<StorageFolder?> GetSubFolder(Folders folder) =>
        await ApplicationData.Current.LocalFolder.CreateFolderAsync(folder.ToString(), CreationCollisionOption.OpenIfExists);
}

public static class MarkReview
{
    /// <summary>The title with every character a file name can't hold replaced by '_'.</summary>
    public static string SanitizeFileName(string title) =>
        string.Concat(title.Select(c => Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 ? '_' : c)).Trim();
}
