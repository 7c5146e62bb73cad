/*
 * Persists one boolean, whether cloud transcription for long takes is on, as a JSON object with a
 * single CloudLongTakesEnabled property. The value is read once in the constructor and rewritten
 * whenever the setter runs.
 */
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
        _filePath = Path.Combine(Core.LocalPaths.Config, "transcription.json");
        Load();
    }

    public bool CloudLongTakesEnabled { get; private set; }

    public void SetCloudLongTakes(bool enabled)
    {
        // The file is rewritten on every call, even when the value does not change.
        CloudLongTakesEnabled = enabled;
        Save();
    }

    private void Load()
    {
        // Missing / unparseable file → cloud long takes off (the default).
        try
        {
            if (!File.Exists(_filePath))
                return;
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(_filePath));
            // The key comes from nameof, matching the name that Save's anonymous object writes.
            // Only a JSON true or false is accepted, and any other value kind leaves the setting
            // off.
            if (doc.RootElement.TryGetProperty(nameof(CloudLongTakesEnabled), out var value)
                && value.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False)
                CloudLongTakesEnabled = value.GetBoolean();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to load persisted transcription settings from {Path}.", _filePath);
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Core.LocalPaths.Config);
            // A failed write is only logged, so the process keeps the new value while the next
            // launch reads the old one.
            var json = System.Text.Json.JsonSerializer.Serialize(new { CloudLongTakesEnabled }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_filePath, json);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to save persisted transcription settings to {Path}.", _filePath);
        }
    }
}
