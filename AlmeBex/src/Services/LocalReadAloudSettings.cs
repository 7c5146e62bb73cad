/*
 * Keeps read-aloud preferences per account bucket: voice ids per language, a speed index with a
 * loop flag, and a migration marker. They live in a JSON map that is loaded once in the
 * constructor and rewritten whole by each setter. CurrentKey selects the signed-in user id or the
 * default bucket, and an account without its own entry reads and inherits the default bucket's
 * values. Each setter builds a new record with `with` and replaces the map entry.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using AlmeBex.Core.Audio;
using AlmeBex.Core.CloudBackend.Auth;

namespace AlmeBex.Services;

/// <summary>
/// Device-local persisted per-account (and per-reading-language) read-aloud voice choice,
/// speed and loop setting. Mirrors <see cref="LocalReadingAppearanceSettings"/>: a JSON file
/// under the shared config directory, read at service construction and rewritten on every
/// setter call, signed-out or for an unknown account → the <c>"default"</c> bucket.
/// </summary>
public sealed class LocalReadAloudSettings : IReadAloudSettings
{
    private const string DefaultKey = "default";

    private readonly string _filePath;
    private readonly IAuthService? _auth;
    private readonly ILogger<LocalReadAloudSettings> _logger;
    private readonly Dictionary<string, ReadAloudVoicePrefs> _byUser = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// <c>_auth</c> resolves from <c>AuthHost.CurrentOrNull</c> when not injected.
    /// </summary>
    public LocalReadAloudSettings(IAuthService? auth = null, ILogger<LocalReadAloudSettings>? logger = null)
    {
        _auth = auth ?? Core.CloudBackend.Auth.AuthHost.CurrentOrNull;
        _logger = logger ?? NullLogger<LocalReadAloudSettings>.Instance;
        _filePath = Path.Combine(Core.LocalPaths.Config, "read-aloud.json");
        Load();
    }

    /// <summary>Current per-account override key (the signed-in user id), else the default key.</summary>
    private string CurrentKey =>
        _auth?.CurrentUserId is { } userId
            ? userId.ToString()
            : DefaultKey;

    /// <summary>
    /// The lookup tries the account's own entry, then the default entry, then a fresh record; a
    /// null stored in the file under a key falls through to the next step.
    /// </summary>
    private ReadAloudVoicePrefs Current => _byUser.GetValueOrDefault(CurrentKey) ?? _byUser.GetValueOrDefault(DefaultKey) ?? new ReadAloudVoicePrefs();

    public void SetVoice(string language, string? voiceId)
    {
        var key = CurrentKey;
        var existing = _byUser.GetValueOrDefault(key) ?? _byUser.GetValueOrDefault(DefaultKey) ?? new ReadAloudVoicePrefs();
        // Building a new case-insensitive dictionary means the inherited record's Voices is only
        // read, never changed, so the default bucket keeps its own voices.
        var voices = existing.Voices.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
        // A null voice id deletes that language's entry: with {A: v1, B: v2}, SetVoice("B", null)
        // leaves {A: v1}.
        if (voiceId is null)
        {
            voices.Remove(language);
        }
        else
        {
            voices[language] = voiceId;
        }
        _byUser[key] = existing with { Voices = voices };
        Save();
    }

    /// <summary>
    /// This is read through Current, so an account with no entry reports the default bucket's
    /// speed; SpeedRate derives from this value.
    /// </summary>
    public int SpeedIndex => Current.SpeedIndex;

    public bool Loop => Current.Loop;

    /// <summary>Each speed step is a quarter of the natural rate: index 0 is 1.0, 2 is 1.5, -2 is 0.5.</summary>
    public double SpeedRate => 1.0 + 0.25 * SpeedIndex;

    public void SetSpeed(int speedIndex, bool loop)
    {
        var key = CurrentKey;
        var existing = _byUser.GetValueOrDefault(key) ?? _byUser.GetValueOrDefault(DefaultKey) ?? new ReadAloudVoicePrefs();
        // Speed and loop are always written together, while the voices and migration flag carry
        // over from the effective entry.
        _byUser[key] = existing with { SpeedIndex = speedIndex, Loop = loop };
        Save();
    }

    public void MigrateLegacyVoice(IReadOnlyList<TtsVoice> deviceVoices)
    {
        var key = CurrentKey;
        var existing = _byUser.GetValueOrDefault(key) ?? _byUser.GetValueOrDefault(DefaultKey) ?? new ReadAloudVoicePrefs();
        // This runs at most once per bucket: once Migrated is set, later calls return without
        // writing. A new account whose inherited default entry is already marked also returns
        // here.
        if (existing.Migrated)
        {
            return;
        }
        // Only the Migrated flag changes; voices, speed and loop are copied unchanged into this
        // account's entry.
        var migrated = existing with { Migrated = true };
        _byUser[key] = migrated;
        Save();
    }

    private void Load()
    {
        // Missing / unparseable file → defaults (an in-memory map holding only DefaultKey).
        try
        {
            if (File.Exists(_filePath) == false)
            {
                _byUser.Clear();
                _byUser[DefaultKey] = new ReadAloudVoicePrefs();
                return;
            }

            var loaded = JsonSerializer.Deserialize<Dictionary<string, ReadAloudVoicePrefs>>(File.ReadAllText(_filePath));
            if (loaded is null)
            {
                _byUser.Clear();
                _byUser[DefaultKey] = new ReadAloudVoicePrefs();
                return;
            }

            _byUser.Clear();
            foreach (var kv in loaded)
            {
                _byUser[string.IsNullOrEmpty(kv.Key) ? DefaultKey : kv.Key] = kv.Value;
            }
            if (_byUser.ContainsKey(DefaultKey) == false)
            {
                _byUser[DefaultKey] = new ReadAloudVoicePrefs();
            }
        }
        catch (Exception ex)
        {
            // A read or parse failure drops every stored preference for this run and keeps just a
            // fresh default entry.
            _logger.LogDebug(ex, "Failed to load persisted read-aloud settings from {Path}.", _filePath);
            _byUser.Clear();
            _byUser[DefaultKey] = new ReadAloudVoicePrefs();
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Core.LocalPaths.Config);
            var json = JsonSerializer.Serialize(_byUser, new JsonSerializerOptions { WriteIndented = true });
            // A failed write is only logged, and the new values stay in memory for this process.
            File.WriteAllText(_filePath, json);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to save persisted read-aloud settings to {Path}.", _filePath);
        }
    }
}
