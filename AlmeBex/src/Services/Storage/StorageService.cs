using AlmeBex.Core;

namespace AlmeBex.Services.Storage;

/// <summary>Where the app's own files go.</summary>
public static class StorageService
{
    /// <summary>
    /// <paramref name="fileName"/> in <paramref name="directory"/>; a relative directory is taken under the
    /// app's data folder.
    /// </summary>
    public static string RootedPath(string directory, string fileName)
        => Path.Combine(Path.IsPathRooted(directory) ? directory : Path.Combine(LocalPaths.Root, directory), fileName);
}

/// <summary>A file the app wrote, by its full path.</summary>
public sealed record StorageFile(string Path);
