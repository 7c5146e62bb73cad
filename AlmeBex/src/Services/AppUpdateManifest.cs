using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace AlmeBex.Services;

/// <summary>
/// Fetches and parses the public app-update manifest.
/// </summary>
public static partial class AppUpdateManifest
{
    /// <summary>Root of the public update manifests (platform substitutes into <c>{platform}/manifest.json</c>).</summary>
    public const string FeedBaseUrl = "https://updates.example/almebex";

    /// <summary>Windows manifest; overridable per call.</summary>
    public const string WindowsManifestUrl = FeedBaseUrl + "/windows/manifest.json";

    /// <summary>Shared client so sockets are reused across checks.</summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <param name="manifestUrl">The manifest to fetch.</param>
    /// <param name="runningOsVersion">The running OS version (e.g.
    /// <c>Environment.OSVersion.Version</c>), used to gate a manifest's
    /// <c>rollout</c> section.</param>
    public static async Task<AppUpdateInfo?> FetchAsync(
        ILogger? logger,
        CancellationToken ct,
        string manifestUrl = WindowsManifestUrl,
        Version? runningOsVersion = null)
    {
        // ResponseHeadersRead lets the body be parsed as it streams instead of being buffered
        // first. The 30-second client timeout surfaces as a cancellation exception.
        using var resp = await Http.GetAsync(manifestUrl, HttpCompletionOption.ResponseHeadersRead, ct);
        // A non-success status throws here instead of trying to parse an error body as a manifest.
        resp.EnsureSuccessStatusCode();
        await using var stream = await resp.Content.ReadAsStreamAsync(ct);
        // Malformed JSON throws JsonException. The document is disposed when this method returns,
        // so the parsed result must not hold on to its elements.
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
        return ParseManifest(doc.RootElement, runningOsVersion);
    }
}
