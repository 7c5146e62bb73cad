namespace AlmeBex.Services;

/// <summary>File operations on the app's own storage.</summary>
internal static class AppStorage
{
    /// <summary>Copies <paramref name="source"/> over <paramref name="destination"/>.</summary>
    public static async Task CopyToAsync(string source, string destination, CancellationToken ct = default)
    {
        await using var from = File.OpenRead(source);
        await using var to = File.Create(destination);
        await from.CopyToAsync(to, ct);
    }
}
