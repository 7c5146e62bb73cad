using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace AlmeBex.Services;

/// <summary>
/// Device-local persisted transcription preference (cloud transcription for long takes).
/// Loads at construction and rewrites the file on every setter change. No per-account map.
/// </summary>
public sealed partial class LocalTranscriptionSettings : ITranscriptionSettings
{
    private readonly string _filePath;
    private readonly ILogger<LocalTranscriptionSettings> _logger;

    public LocalTranscriptionSettings(ILogger<LocalTranscriptionSettings>? logger = null)
    {
        _logger = logger ?? NullLogger<LocalTranscriptionSettings>.Instance;
        _filePath = Path.Combine(ZenPaths.ConfigDirectory, "transcription.json");
        Load();
    }

    public bool CloudLongTakesEnabled { get; private set; }

    public void SetCloudLongTakes(bool enabled)
    {
        // There is no equality check, so every call rewrites the file.
        CloudLongTakesEnabled = enabled;
        Save();
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(ZenPaths.ConfigDirectory);
            // The anonymous type's member name becomes the JSON key, so renaming the property
            // changes the stored key.
            var json = System.Text.Json.JsonSerializer.Serialize(new { CloudLongTakesEnabled }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_filePath, json);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to save persisted transcription settings to {Path}.", _filePath);
        }
    }
}
