using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using AlmeBex.Core.CloudBackend.Auth;

namespace AlmeBex.Services;

/// <summary>
/// Device-local persisted reading report layout, with optional per-account overrides: a JSON
/// file under the shared config directory, read at service construction and rewritten on
/// every (guarded) change, signed-out or for an unknown account → the <c>"default"</c> bucket.
/// </summary>
public sealed class LocalReadingReportSettings : IReadingReportSettings
{
    private const string DefaultKey = "default";

    private readonly string _filePath;
    private readonly IAuthService? _auth;
    private readonly ILogger<LocalReadingReportSettings> _logger;
    /// <summary>
    /// Keys ignore case, so ids stored in another case still match CurrentKey.
    /// </summary>
    private readonly Dictionary<string, ReadingReportLayout> _byUser = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// <c>_auth</c> resolves from <c>AuthHost.CurrentOrNull</c> when not injected.
    /// </summary>
    public LocalReadingReportSettings(IAuthService? auth = null, ILogger<LocalReadingReportSettings>? logger = null)
    {
        _auth = auth ?? Core.CloudBackend.Auth.AuthHost.CurrentOrNull;
        _logger = logger ?? NullLogger<LocalReadingReportSettings>.Instance;
        _filePath = Path.Combine(Core.LocalPaths.Config, "reading-report.json");
        Load();
    }

    /// <summary>Current per-account override key (the signed-in user id), else the default key.</summary>
    private string CurrentKey =>
        _auth?.CurrentUserId is { } userId
            ? userId.ToString()
            : DefaultKey;

    /// <summary>
    /// The current layout for the signed-in account (or global default), falling back to
    /// <see cref="ReadingReportLayout.Default"/>.
    /// </summary>
    public ReadingReportLayout Layout => _byUser.GetValueOrDefault(CurrentKey) ?? _byUser.GetValueOrDefault(DefaultKey) ?? ReadingReportLayout.Default;

    public void SetLayout(ReadingReportLayout layout)
    {
        var key = CurrentKey;
        // Seeds from the signed-out bucket, so the comparison below decides whether an account
        // entry is needed at all.
        var existing = _byUser.GetValueOrDefault(key) ?? _byUser.GetValueOrDefault(DefaultKey) ?? ReadingReportLayout.Default;
        // If an account without an entry picks the layout it already sees from the signed-out
        // bucket, nothing is stored, and it keeps following that bucket.
        if (existing == layout) return;    // already persisted: silent no-op, no write
        // Replaces the whole layout for the current bucket only.
        _byUser[key] = layout;
        Save();
    }

    private void Load()
    {
        // Missing / unparseable file → defaults (an in-memory map holding only DefaultKey).
        try
        {
            if (!File.Exists(_filePath))
            {
                _byUser.Clear();
                _byUser[DefaultKey] = ReadingReportLayout.Default;
                return;
            }

            var loaded = JsonSerializer.Deserialize<Dictionary<string, ReadingReportLayout>>(File.ReadAllText(_filePath));
            if (loaded is null)
            {
                _byUser.Clear();
                _byUser[DefaultKey] = ReadingReportLayout.Default;
                return;
            }

            _byUser.Clear();
            foreach (var kv in loaded)
            {
                // Empty keys fold into DefaultKey, and later duplicates overwrite earlier ones.
                _byUser[string.IsNullOrEmpty(kv.Key) ? DefaultKey : kv.Key] = kv.Value;
            }
            // Ensures the fallback used by Layout and SetLayout exists after any successful load.
            if (!_byUser.ContainsKey(DefaultKey))
            {
                _byUser[DefaultKey] = ReadingReportLayout.Default;
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to load persisted reading report layout from {Path}.", _filePath);
            _byUser.Clear();
            _byUser[DefaultKey] = ReadingReportLayout.Default;
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Core.LocalPaths.Config);
            var json = JsonSerializer.Serialize(_byUser, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_filePath, json);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to save persisted reading report layout to {Path}.", _filePath);
        }
    }
}
