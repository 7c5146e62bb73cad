using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace AlmeBex.Services;

/// <summary>
/// Device-local state for the review survey prompt, keyed by account: a snooze date,
/// a permanent dismissal, and the month the escalation row was last shown. Each mutator
/// re-reads the file, applies its change and writes it back.
/// </summary>
public sealed class LocalSurveyPromptStore
{
    private readonly string _filePath;
    private readonly ILogger<LocalSurveyPromptStore> _logger;
    /// <summary>
    /// Holds the file's contents only for the length of a mutator, and is reloaded from disk each
    /// time.
    /// </summary>
    private readonly Dictionary<string, Entry> _byUser = new(StringComparer.OrdinalIgnoreCase);

    public LocalSurveyPromptStore(ILogger<LocalSurveyPromptStore>? logger = null)
    {
        _logger = logger ?? NullLogger<LocalSurveyPromptStore>.Instance;
        _filePath = Path.Combine(Core.LocalPaths.Config, "survey-prompt.json");
    }

    /// <summary>Dismiss the modal (opt-in row or close) and suppress prompts until <paramref name="until"/>.</summary>
    public void Snooze(Guid userId, DateTimeOffset until)
    {
        // Re-reading first picks up entries written since the last call, for example by another
        // running instance, before the whole map is written back.
        Load();
        var key = userId.ToString();
        if (!_byUser.TryGetValue(key, out var entry))
        {
            entry = new Entry();
            _byUser[key] = entry;
        }
        // Entry is a class, so this edits the instance held in the map. Its other fields are
        // written back unchanged.
        entry.SnoozedUntil = until;
        Save();
    }

    /// <summary>Permanent suppression — both "No thanks" rows.</summary>
    public void Dismiss(Guid userId)
    {
        Load();
        var key = userId.ToString();
        if (!_byUser.TryGetValue(key, out var entry))
        {
            entry = new Entry();
            _byUser[key] = entry;
        }
        entry.Dismissed = true;
        Save();
    }

    /// <summary>
    /// Records that the escalation row was shown for <paramref name="expectedMonth"/>, so it
    /// appears once per calendar month, surviving restarts.
    /// </summary>
    public void MarkEscalationShown(Guid userId, DateOnly expectedMonth)
    {
        Load();
        var key = userId.ToString();
        if (!_byUser.TryGetValue(key, out var entry))
        {
            entry = new Entry();
            _byUser[key] = entry;
        }
        entry.EscalationShownFor = expectedMonth;
        Save();
    }

    // -- Internals

    private void Load()
    {
        // Missing / unparseable file → an empty map.
        try
        {
            // Cleared before reading, so entries removed from the file do not linger from an
            // earlier load.
            _byUser.Clear();
            if (!File.Exists(_filePath))
            {
                return;
            }
            var loaded = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, Entry>>(
                File.ReadAllText(_filePath), new System.Text.Json.JsonSerializerOptions { IncludeFields = true });
            if (loaded is null)
            {
                return;
            }
            foreach (var kv in loaded)
            {
                // Null entries are dropped and are absent from the next write. Keys are kept
                // exactly as stored, and empty keys are not folded.
                if (kv.Value is not null)
                    _byUser[kv.Key] = kv.Value;
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to load persisted survey prompt state from {Path}.", _filePath);
            _byUser.Clear();
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Core.LocalPaths.Config);
            var json = System.Text.Json.JsonSerializer.Serialize(_byUser, new System.Text.Json.JsonSerializerOptions { WriteIndented = true, IncludeFields = true });
            File.WriteAllText(_filePath, json);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to save persisted survey prompt state to {Path}.", _filePath);
        }
    }

    /// <summary>
    /// All prompt-related persisted fields for one account. Fields missing from older
    /// files deserialize to their defaults.
    /// </summary>
    private sealed class Entry
    {
        public DateTimeOffset? SnoozedUntil;
        // Lifetime "No thanks" suppression; non-nullable so older files read as false.
        public bool Dismissed;
        public DateOnly? EscalationShownFor;
        public DateOnly? FirstSeenOn;
        public int InitialAsks;
    }
}
