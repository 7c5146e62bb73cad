using AlmeBex.Core;
using Microsoft.Extensions.Logging;

namespace AlmeBex.Services;

/// <summary>
/// Opens the platform's app settings and voice-input settings where the
/// platform allows it; the capability flags tell which are available.
/// </summary>
public sealed class AppSettingsLauncher(ILogger<AppSettingsLauncher>? logger = null) : IAppSettingsLauncher
{
    private readonly ILogger<AppSettingsLauncher>? _logger = logger;

    /// <summary>
    /// Both flags are read once at construction, so later changes to the platform flags are not
    /// reflected.
    /// </summary>
    public bool CanOpenAppSettings { get; } = PlatformCapabilities.System.CanOpenAppSettings;
    public bool CanOpenVoiceInstallSettings { get; } = PlatformCapabilities.System.CanOpenVoiceInstallSettings;
}
