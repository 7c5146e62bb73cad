namespace AlmeBex.Core;

/// <summary>File-name conventions for the app's own files.</summary>
public static class AppPaths
{
    public const string TextExtension = ".txt";
}
