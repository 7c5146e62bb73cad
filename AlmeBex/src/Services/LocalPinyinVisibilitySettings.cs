using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.Text;

namespace AlmeBex.Services;

/// <summary>
/// Device-local persisted pinyin visibility, with optional per-account overrides. Mirrors
/// <see cref="LocalReadingAppearanceSettings"/>: a JSON file under the shared config
/// directory, read at service construction and rewritten on every setter call,
/// signed-out or for an unknown account → the <c>"default"</c> bucket.
/// </summary>
public sealed class LocalPinyinVisibilitySettings : IPinyinVisibilitySettings
{
    private const string DefaultKey = "default";

    private readonly string _filePath;
    private readonly IAuthService? _auth;
    private readonly ILogger<LocalPinyinVisibilitySettings> _logger;
    /// <summary>
    /// Keys ignore case, so ids stored in the file with different casing still match CurrentKey.
    /// </summary>
    private readonly Dictionary<string, PinyinVisibility> _byUser = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// <c>_auth</c> resolves from <c>AuthHost.CurrentOrNull</c> when not injected.
    /// </summary>
    public LocalPinyinVisibilitySettings(IAuthService? auth = null, ILogger<LocalPinyinVisibilitySettings>? logger = null)
    {
        // Without injected or host auth, CurrentKey is always the signed-out bucket.
        _auth = auth ?? Core.CloudBackend.Auth.AuthHost.CurrentOrNull;
        _logger = logger ?? NullLogger<LocalPinyinVisibilitySettings>.Instance;
        _filePath = Path.Combine(Core.LocalPaths.Config, "pinyin-visibility.json");
        Load();
    }

    /// <summary>Current per-account override key (the signed-in user id), else the default key.</summary>
    private string CurrentKey =>
        _auth?.CurrentUserId is { } userId
            ? userId.ToString()
            : DefaultKey;

    /// <summary>
    /// The account bucket is read first, then the signed-out bucket. An account with no entry shows
    /// the signed-out mode.
    /// </summary>
    public PinyinVisibility Mode =>
        _byUser.TryGetValue(CurrentKey, out var mode) || _byUser.TryGetValue(DefaultKey, out mode)
            ? mode
            : new PinyinVisibility();

    public void SetMode(PinyinVisibility mode)
    {
        // Writes only the current bucket; the signed-out bucket keeps its own mode.
        _byUser[CurrentKey] = mode;
        Save();
    }

    private void Load()
    {
        // Missing / unparseable file → defaults (an in-memory map holding only DefaultKey).
        try
        {
            // Every path below ends with a map holding at least DefaultKey, which Mode falls back
            // to.
            if (File.Exists(_filePath) == false)
            {
                _byUser.Clear();
                _byUser[DefaultKey] = new PinyinVisibility();
                return;
            }

            var loaded = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, PinyinVisibility>>(File.ReadAllText(_filePath));
            if (loaded is null)
            {
                _byUser.Clear();
                _byUser[DefaultKey] = new PinyinVisibility();
                return;
            }

            _byUser.Clear();
            // Empty keys fold into DefaultKey, and later duplicates overwrite earlier ones.
            foreach (var kv in loaded)
                _byUser[string.IsNullOrEmpty(kv.Key) ? DefaultKey : kv.Key] = kv.Value;
            if (!_byUser.ContainsKey(DefaultKey))
                _byUser[DefaultKey] = new PinyinVisibility();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to load persisted pinyin visibility from {Path}.", _filePath);
            _byUser.Clear();
            _byUser[DefaultKey] = new PinyinVisibility();
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Core.LocalPaths.Config);
            var json = System.Text.Json.JsonSerializer.Serialize(_byUser, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            // A failed write is only logged. The in-memory mode still applies until restart.
            File.WriteAllText(_filePath, json);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to save persisted pinyin visibility to {Path}.", _filePath);
        }
    }
}
