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
        _configDirectory = Core.LocalPaths.Config;
        _logger = logger ?? NullLogger<LocalInstanceModeSettings>.Instance;
        Load();
    }

    /// <summary>Test seam: target a specific config directory instead of <see cref="Core.LocalPaths.Config"/>.</summary>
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

    private string FilePath => Path.Combine(_configDirectory, "instance-mode.json");

    private void Load()
    {
        // Missing / unparseable file → multi-instance (the default).
        try
        {
            if (!File.Exists(FilePath))
                return;
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(FilePath));
            if (doc.RootElement.TryGetProperty(nameof(SingleInstanceEnabled), out var value)
                && value.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False)
                SingleInstanceEnabled = value.GetBoolean();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to load persisted instance mode from {Path}.", FilePath);
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(_configDirectory);
            var json = System.Text.Json.JsonSerializer.Serialize(new { SingleInstanceEnabled }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(FilePath, json);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to save persisted instance mode to {Path}.", FilePath);
        }
    }
}
