using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using AlmeBex.Core.Appearance;
using AlmeBex.Core.CloudBackend.Auth;

namespace AlmeBex.Services;

/// <summary>
/// Device-local persisted reading background scheme + text level + size step, with optional per-account
/// overrides: a JSON file under the shared config directory, read at service construction and
/// rewritten on every (guarded) change, signed-out or for an unknown account → the
/// <c>"default"</c> bucket.
/// </summary>
public sealed class LocalReadingAppearanceSettings : IReadingAppearanceSettings
{
    private const string DefaultKey = "default";

    private readonly string _filePath;
    private readonly IAuthService? _auth;
    private readonly ILogger<LocalReadingAppearanceSettings> _logger;
    /// <summary>
    /// Keys ignore case. UserPrefs is a class, so entries are replaced rather than edited in place
    /// (see SetLevel).
    /// </summary>
    private readonly Dictionary<string, UserPrefs> _byUser = new(StringComparer.OrdinalIgnoreCase);
    // The SCHEME choice is device-level (not per-account).
    private string? _schemeId;

    public event EventHandler? Changed;

    /// <summary>
    /// <c>_auth</c> resolves from <c>AuthHost.CurrentOrNull</c> when not injected.
    /// </summary>
    public LocalReadingAppearanceSettings(IAuthService? auth = null, ILogger<LocalReadingAppearanceSettings>? logger = null)
    {
        _auth = auth ?? Core.CloudBackend.Auth.AuthHost.CurrentOrNull;
        _logger = logger ?? NullLogger<LocalReadingAppearanceSettings>.Instance;
        _filePath = Path.Combine(Core.LocalPaths.Config, "reading-appearance.json");
        Load();
    }

    /// <summary>Current per-account override key (the signed-in user id), else the default key.</summary>
    private string CurrentKey =>
        _auth?.CurrentUserId is { } userId
            ? userId.ToString()
            : DefaultKey;

    private UserPrefs Current => _byUser.GetValueOrDefault(CurrentKey) ?? _byUser.GetValueOrDefault(DefaultKey) ?? new UserPrefs();

    /// <summary>Current SCHEME id or <see cref="ReadingSchemes.Paper"/>.</summary>
    public string SchemeId => _schemeId ?? ReadingSchemes.Paper;

    public void SetScheme(string schemeId)
    {
        // The early return keeps a repeated selection from writing and from raising Changed.
        if (_schemeId == schemeId) return;     // unchanged: no-op
        _schemeId = schemeId;
        Save();
        // Only scheme changes raise Changed; the level and size setters do not.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Normalized on read as well as on set and load, so stored and compared forms agree.
    /// </summary>
    public string LevelId => NumericText.Normalize(Current.LevelId);

    public int SizeStep => Current.SizeStep;

    public void SetLevel(string levelId)
    {
        levelId = NumericText.Normalize(levelId);
        var key = CurrentKey;
        var existing = _byUser.GetValueOrDefault(key) ?? _byUser.GetValueOrDefault(DefaultKey) ?? new UserPrefs();
        // Compares normalized forms. If the account has no entry and the value matches the
        // signed-out bucket, no account entry is created, and the account keeps following that
        // bucket.
        if (existing.LevelId == levelId) return;   // already persisted: no-op, no write
        // Builds a fresh instance rather than editing existing, which may be the signed-out
        // bucket's object reached by fallback.
        _byUser[key] = new UserPrefs { LevelId = levelId, SizeStep = existing.SizeStep };
        Save();
    }

    public void SetSizeStep(int step)
    {
        var key = CurrentKey;
        var existing = _byUser.GetValueOrDefault(key) ?? _byUser.GetValueOrDefault(DefaultKey) ?? new UserPrefs();
        if (existing.SizeStep == step) return;     // already persisted: no-op, no write
        _byUser[key] = new UserPrefs { LevelId = existing.LevelId, SizeStep = step };
        Save();
    }

    private void Load()
    {
        // The background scheme is device-level: it is kept on the default entry, not per account
        // (none stored → ReadingSchemes.Paper).

        // Missing / unparseable file → defaults (an in-memory map holding only DefaultKey).
        try
        {
            if (File.Exists(_filePath) == false)
            {
                _byUser.Clear();
                _byUser[DefaultKey] = new UserPrefs();
                return;
            }

            // IncludeFields is required because UserPrefs uses public fields, which
            // System.Text.Json skips by default.
            var loaded = JsonSerializer.Deserialize<Dictionary<string, UserPrefs>>(File.ReadAllText(_filePath), new JsonSerializerOptions { IncludeFields = true });
            if (loaded is null)
            {
                _byUser.Clear();
                _byUser[DefaultKey] = new UserPrefs();
                return;
            }

            _byUser.Clear();
            foreach (var kv in loaded)
            {
                // Each entry is rebuilt so every loaded level is normalized. Empty keys fold into
                // DefaultKey.
                _byUser[string.IsNullOrEmpty(kv.Key) ? DefaultKey : kv.Key] = new UserPrefs { LevelId = NumericText.Normalize(kv.Value.LevelId), SizeStep = kv.Value.SizeStep };
            }
            if (_byUser.ContainsKey(DefaultKey) == false)
            {
                _byUser[DefaultKey] = new UserPrefs();
            }
            _schemeId = loaded.GetValueOrDefault(DefaultKey)?.SchemeId;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to load persisted reading appearance from {Path}.", _filePath);
            _byUser.Clear();
            _byUser[DefaultKey] = new UserPrefs();
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Core.LocalPaths.Config);
            _byUser[DefaultKey].SchemeId = _schemeId;
            var json = JsonSerializer.Serialize(_byUser, new JsonSerializerOptions { WriteIndented = true, IncludeFields = true });
            File.WriteAllText(_filePath, json);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to save persisted reading appearance to {Path}.", _filePath);
        }
    }

    private sealed class UserPrefs
    {
        /// <summary>
        /// The field initializers supply values for members missing from the JSON.
        /// </summary>
        public string LevelId = ReadingTypeScales.Default.Id;
        public int SizeStep = 0;
        public string? SchemeId;
    }
}
