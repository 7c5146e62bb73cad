using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace AlmeBex.Services;

public enum AppUpdateCheckOutcome
{
    UpToDate,
    UpdateAvailable,
    /// <summary>A newer release exists but needs a newer operating system.</summary>
    OsTooOld,
}

public enum AppUpdateOutcome
{
    Installed,
    Cancelled,
    /// <summary>This platform can't install updates from inside the app.</summary>
    Unsupported,
    ApiFailed,
}

/// <param name="RemoteVersion">The release the manifest offers; null when none could be read.</param>
/// <param name="DownloadUrl">Where the release's installer is.</param>
public sealed record AppUpdateInfo(
    AppUpdateCheckOutcome Outcome,
    string InstalledVersion,
    string? RemoteVersion,
    string? ReleaseNotes,
    string? DownloadUrl);

public partial interface IAppUpdateService
{
    Task<AppUpdateInfo> CheckAsync(CancellationToken ct = default);

    /// <param name="progress">Percent done, 0 to 100.</param>
    Task<AppUpdateOutcome> DownloadAndApplyAsync(AppUpdateInfo info, IProgress<int> progress, CancellationToken ct);
}

public sealed partial class NullAppUpdateService
{
    public Task<AppUpdateInfo> CheckAsync(CancellationToken ct = default) =>
        Task.FromResult(new AppUpdateInfo(AppUpdateCheckOutcome.UpToDate, AppInfo.Version, null, null, null));

    public Task<AppUpdateOutcome> DownloadAndApplyAsync(AppUpdateInfo info, IProgress<int> progress, CancellationToken ct) =>
        Task.FromResult(AppUpdateOutcome.Unsupported);
}

/// <summary>
/// Checks this platform's public update manifest. Installing is left to the platform's
/// package manager: the desktop build only tells the user about a new release.
/// </summary>
public sealed class AppUpdateService(ILogger<AppUpdateService> logger) : IAppUpdateService
{
    private static string ManifestUrl => $"{AppUpdateManifest.FeedBaseUrl}/{(OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux")}/manifest.json";

    public async Task<AppUpdateInfo> CheckAsync(CancellationToken ct = default) =>
        await AppUpdateManifest.FetchAsync(logger, ct, ManifestUrl, Environment.OSVersion.Version)
        ?? new AppUpdateInfo(AppUpdateCheckOutcome.UpToDate, AppInfo.Version, null, null, null);

    public Task<AppUpdateOutcome> DownloadAndApplyAsync(AppUpdateInfo info, IProgress<int> progress, CancellationToken ct) =>
        Task.FromResult(AppUpdateOutcome.Unsupported);

    public async Task RequireUpdateAsync(string reason)
    {
        logger.LogWarning("The server requires an app update ({Reason})", reason);
        try
        {
            var info = await CheckAsync();
            logger.LogInformation("Update check: {Outcome}, installed {Installed}, offered {Remote}",
                info.Outcome, info.InstalledVersion, info.RemoteVersion);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Update check failed");
        }
    }
}

public static partial class AppUpdateManifest
{
    /// <summary>
    /// Reads <c>{ "version", "notes", "url", "rollout": { "minOsVersion" } }</c>; null when the
    /// manifest names no version.
    /// </summary>
    private static AppUpdateInfo? ParseManifest(JsonElement root, Version? runningOsVersion)
    {
        if (!root.TryGetProperty("version", out var versionElement) || versionElement.GetString() is not { Length: > 0 } remote)
            return null;
        var notes = root.TryGetProperty("notes", out var n) ? n.GetString() : null;
        var url = root.TryGetProperty("url", out var u) ? u.GetString() : null;
        var installed = AppInfo.Version;

        var newer = Version.TryParse(remote, out var remoteVersion)
            && Version.TryParse(installed, out var installedVersion)
            && remoteVersion > installedVersion;
        var outcome = !newer ? AppUpdateCheckOutcome.UpToDate : AppUpdateCheckOutcome.UpdateAvailable;
        if (newer
            && runningOsVersion is not null
            && root.TryGetProperty("rollout", out var rollout)
            && rollout.TryGetProperty("minOsVersion", out var min)
            && Version.TryParse(min.GetString(), out var minOs)
            && runningOsVersion < minOs)
            outcome = AppUpdateCheckOutcome.OsTooOld;
        return new AppUpdateInfo(outcome, installed, remote, notes, url);
    }
}
