/*
 * Keeps two editor text values, a font size and an optional image height, in a JSON map from
 * account key to Prefs. The map is loaded once in the constructor and rewritten whole by every
 * setter. CurrentKey picks the bucket: the signed-in user id, otherwise the default bucket. An
 * account with no entry sees the default bucket's values, and its first setter call copies them
 * into its own entry.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using AlmeBex.Core.CloudBackend.Auth;

namespace AlmeBex.Services;

/// <summary>
/// Device-local persisted editor append-text defaults ("Appending text"), with
/// optional per-account overrides. Mirrors <see cref="LocalReadingAppearanceSettings"/>:
/// a JSON file under the shared config directory, read at service construction and rewritten
/// on every setter call, signed-out or for an unknown account → <c>"default"</c>.
/// </summary>
public sealed class LocalEditorTextSettings : IEditorTextSettings
{
    private const string DefaultKey = "default";

    private readonly string _filePath;
    private readonly IAuthService? _auth;
    private readonly ILogger<LocalEditorTextSettings> _logger;
    /// <summary>
    /// Keys compare case-insensitively, so user-id strings that differ only in letter case share
    /// one entry, and Load keeps the last of such duplicates.
    /// </summary>
    private readonly Dictionary<string, Prefs> _byUser = new(StringComparer.OrdinalIgnoreCase);

    public LocalEditorTextSettings(IAuthService? auth = null, ILogger<LocalEditorTextSettings>? logger = null)
    {
        _auth = auth;
        _logger = logger ?? NullLogger<LocalEditorTextSettings>.Instance;
        _filePath = Path.Combine(Core.LocalPaths.Config, "editor-text.json");
        Load();
    }

    /// <summary>Per-account override key (the signed-in user id), else the default key.</summary>
    private string CurrentKey =>
        _auth?.CurrentUserId is { } userId
            ? userId.ToString()
            : DefaultKey;

    /// <summary>
    /// The lookup tries the account's own entry, then the default entry, then an all-null Prefs; a
    /// null value stored under a key in the file also falls through to the next step.
    /// </summary>
    private Prefs Current => _byUser.GetValueOrDefault(CurrentKey) ?? _byUser.GetValueOrDefault(DefaultKey) ?? new Prefs();

    public double FontSize => Current.FontSize ?? EditorTextDefaults.FontSize;

    public double? ImageHeight => Current.ImageHeight;

    public void SetFontSize(double size)
    {
        var key = CurrentKey;
        // Starting from the effective entry rather than an empty Prefs keeps the other field: if
        // the default bucket holds ImageHeight 200 and a new account sets FontSize 18, the account
        // entry becomes (18, 200).
        var existing = _byUser.GetValueOrDefault(key) ?? _byUser.GetValueOrDefault(DefaultKey) ?? new Prefs();
        _byUser[key] = existing with { FontSize = size };
        Save();
    }

    public void SetImageHeight(double? height)
    {
        var key = CurrentKey;
        var existing = _byUser.GetValueOrDefault(key) ?? _byUser.GetValueOrDefault(DefaultKey) ?? new Prefs();
        // Passing null stores null explicitly, so ImageHeight reports no height for this account
        // even when the default bucket has one.
        _byUser[key] = existing with { ImageHeight = height };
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
                _byUser[DefaultKey] = new Prefs();
                return;
            }
            var json = File.ReadAllText(_filePath);
            var loaded = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, Prefs>>(json);
            if (loaded is null)
            {
                _byUser.Clear();
                _byUser[DefaultKey] = new Prefs();
                return;
            }
            _byUser.Clear();
            foreach (var kv in loaded)
            {
                _byUser[string.IsNullOrEmpty(kv.Key) ? DefaultKey : kv.Key] = kv.Value;
            }
            if (!_byUser.ContainsKey(DefaultKey))
                _byUser[DefaultKey] = new Prefs();
        }
        catch (Exception ex)
        {
            // On any read or parse error the map falls back to a lone default bucket, so the
            // getters still answer with defaults.
            _logger.LogDebug(ex, "Failed to load persisted editor text settings from {Path}.", _filePath);
            _byUser.Clear();
            _byUser[DefaultKey] = new Prefs();
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Core.LocalPaths.Config);
            var json = System.Text.Json.JsonSerializer.Serialize(_byUser, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            // A failed write is only logged at debug level; the in-memory change stays in effect
            // for this process but is not on disk.
            File.WriteAllText(_filePath, json);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to save persisted editor text settings to {Path}.", _filePath);
        }
    }

    private sealed record Prefs(double? FontSize = null, double? ImageHeight = null);
}
