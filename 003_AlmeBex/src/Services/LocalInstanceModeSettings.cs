using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using AlmeBex.Core.CloudBackend.Auth;

namespace AlmeBex.Services;

/// <summary>
/// Device-local persisted multi-instance preference ("Single instance mode...").
/// Loads at construction — the consumer (<see cref="App"/>) needs the value BEFORE the
/// Uno host builds, i.e. before any signed-in context exists — and rewrites the file on
/// every setter change. No per-account map (an OS instance belongs to no account until
/// a sign-in happens after its window already exists).
///
/// <para>Setting is consumed at next launch only: flipping it does not change the current
/// process's instance-activation mode.</para>
/// </summary>
public sealed partial class LocalInstanceModeSettings : IInstanceModeSettings
{
    /// <summary>
    /// Kept per instance so the test constructor can point Load and Save at another directory.
    /// </summary>
    private readonly string _configDirectory;
    private readonly ILogger<LocalInstanceModeSettings> _logger;

    public LocalInstanceModeSettings(ILogger<LocalInstanceModeSettings>? logger = null)
    {
        _configDirectory = ZenPaths.ConfigDirectory;
        _logger = logger ?? NullLogger<LocalInstanceModeSettings>.Instance;
        Load();
    }

    /// <summary>Test seam: target a specific config directory instead of <see cref="ZenPaths.ConfigDirectory"/>.</summary>
    internal LocalInstanceModeSettings(string configDirectory, ILogger<LocalInstanceModeSettings> logger)
    {
        _configDirectory = configDirectory;
        _logger = logger;
        Load();
    }

    public bool SingleInstanceEnabled { get; private set; }

    public void SetSingleInstance(bool enabled)
    {
        // There is no equality check, so every call rewrites the file. The running process keeps
        // its activation mode until the next launch.
        SingleInstanceEnabled = enabled;
        Save();
    }
}
