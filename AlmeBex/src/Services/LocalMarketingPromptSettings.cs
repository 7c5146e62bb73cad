/*
 * Remembers, per account bucket, the instant until which the marketing prompt stays snoozed. The
 * instants live in a JSON map that is loaded once in the constructor and rewritten whole on every
 * Snooze call. CurrentKey picks the signed-in user id, or the default bucket when no user is
 * signed in.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using AlmeBex.Core.CloudBackend.Auth;

namespace AlmeBex.Services;

/// <summary>
/// Device-local persisted marketing-prompt snooze, per account. JSON map:
/// <c>{ "&lt;user | default&gt;": "&lt;iso-8601&gt;" }</c> —
/// signed-out uses the sentinel key. Mirrors <see cref="LocalReadingAppearanceSettings"/>'s
/// shape and logging conventions.
/// </summary>
public sealed class LocalMarketingPromptSettings : IMarketingPromptSettings
{
    private const string DefaultKey = "default";

    private readonly string _filePath;
    private readonly IAuthService? _auth;
    private readonly ILogger<LocalMarketingPromptSettings> _logger;
    /// <summary>
    /// No default entry is seeded here, so an account with no stored instant is simply not snoozed.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _snoozedByUser = new(StringComparer.OrdinalIgnoreCase);

    public LocalMarketingPromptSettings(IAuthService? auth = null, ILogger<LocalMarketingPromptSettings>? logger = null)
    {
        _auth = auth;
        _logger = logger ?? NullLogger<LocalMarketingPromptSettings>.Instance;
        _filePath = Path.Combine(Core.LocalPaths.Config, "marketing-prompt.json");
        Load();
    }

    private string CurrentKey =>
        _auth?.CurrentUserId is { } userId
            ? userId.ToString()
            : DefaultKey;

    /// <summary>
    /// True only while the current UTC time is strictly before the stored instant; once that
    /// instant passes, the entry stays in the map but reads as not snoozed.
    /// </summary>
    public bool IsSnoozed => _snoozedByUser.TryGetValue(CurrentKey, out var until) && DateTimeOffset.UtcNow < until;

    public void Snooze()
    {
        // The end is always counted from now, so a second Snooze restarts the span rather than
        // extending the previous end.
        _snoozedByUser[CurrentKey] = DateTimeOffset.UtcNow.Add(Core.Subscription.PricingPolicy.MarketingPromptSnoozeSpan);
        Save();
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return;
            }
            var json = File.ReadAllText(_filePath);
            var loaded = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, DateTimeOffset>>(json);
            if (loaded is null)
            {
                return;
            }
            foreach (var kv in loaded)
            {
                // An empty key from the file is read as the default bucket.
                _snoozedByUser[string.IsNullOrEmpty(kv.Key) ? DefaultKey : kv.Key] = kv.Value;
            }
        }
        catch (Exception ex)
        {
            // The exception comes from reading or deserializing, before any entry is copied, so
            // the map stays empty and no account reads as snoozed.
            _logger.LogDebug(ex, "Failed to load persisted marketing-prompt snooze from {Path}.", _filePath);
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Core.LocalPaths.Config);
            var json = System.Text.Json.JsonSerializer.Serialize(_snoozedByUser, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_filePath, json);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to save persisted marketing-prompt snooze to {Path}.", _filePath);
        }
    }
}
