using System.Globalization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace AlmeBex.Services;

/// <summary>
/// Device-local state for the vocab-list count nudge modal. One persisted field
/// recording <b>when a family was last shown the prompt</b>, keyed by term-list family
/// ID — a cooldown record.
///
/// <para>Device-level: the file lives directly under <c>Core.LocalPaths.Config</c>.
/// The <c>_gate</c> lock serializes the read-modify-write across threads.</para>
/// </summary>
public sealed class LocalTermListNudgeStore
{
    private readonly string _filePath;
    private readonly ILogger<LocalTermListNudgeStore> _logger;
    /// <summary>
    /// Comparison is ordinal, so keys must exactly match the lowercase "D" form written by
    /// RecordDismissed.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _dismissedByFamily =
        new(StringComparer.Ordinal);
    private readonly object _gate = new();

    public LocalTermListNudgeStore(ILogger<LocalTermListNudgeStore>? logger = null)
    {
        _logger = logger ?? NullLogger<LocalTermListNudgeStore>.Instance;
        _filePath = Path.Combine(Core.LocalPaths.Config, "term-list-nudge.json");
    }

    /// <summary>
    /// Starts the cooldown window for <paramref name="familyId"/> from <paramref name="at"/> —
    /// called from every modal-dismiss path.
    /// </summary>
    public void RecordDismissed(Guid familyId, DateTimeOffset at)
    {
        lock (_gate)
        {
            // Reloads under the lock so this change merges with the file's current contents
            // instead of overwriting them from a stale map.
            Load();
            _dismissedByFamily[familyId.ToString("D")] = at;
            Save();
        }
    }

    /// <summary>
    /// Loads <c>_dismissedByFamily</c> from disk. Missing file, unparseable JSON, or a
    /// per-entry timestamp that won't parse → an EMPTY map.
    /// </summary>
    private void Load()
    {
        try
        {
            // Cleared first, so entries that are gone from the file do not survive in memory.
            _dismissedByFamily.Clear();
            if (!File.Exists(_filePath))
            {
                return;
            }
            var loaded = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_filePath));
            if (loaded is null)
            {
                return;
            }
            foreach (var entry in loaded)
            {
                // Any unparseable value throws out of the loop and sends the whole load to the
                // catch.
                _dismissedByFamily[entry.Key] =
                    DateTimeOffset.Parse(entry.Value, CultureInfo.InvariantCulture);
            }
        }
        catch (Exception ex)
        {
            // A malformed entry fails the whole load to an empty map
            // rather than keeping the entries that did parse.
            _logger.LogDebug(ex, "Failed to load persisted term-list nudge state from {Path}.", _filePath);
            _dismissedByFamily.Clear();
        }
    }

    private void Save()
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var entry in _dismissedByFamily)
            values[entry.Key] = entry.Value.UtcDateTime.ToString("yyyy-MM-dd");
        try
        {
            Directory.CreateDirectory(Core.LocalPaths.Config);
            var json = System.Text.Json.JsonSerializer.Serialize(values, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_filePath, json);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to save persisted term-list nudge state to {Path}.", _filePath);
        }
    }
}
