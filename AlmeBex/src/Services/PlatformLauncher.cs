namespace AlmeBex.Services;

/// <summary>Opens URLs in the system browser.</summary>
internal static class PlatformLauncher
{
    public static Task<bool> LaunchUriAsync(Uri uri, CancellationToken ct) =>
        Windows.System.Launcher.LaunchUriAsync(uri).AsTask(ct);
}
