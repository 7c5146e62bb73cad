/*
 * Keeps Ask Jas and editor preferences per account, in dictionaries keyed by the signed-in user's
 * id or by DefaultKey when no one is signed in. Each Ask Jas setter updates the current account's
 * entry and then calls Save. Save rewrites the whole JSON file and then raises PropertyChanged.
 * Load merges the file into the dictionaries, and keeps the defaults when the file is missing or
 * unreadable. The editor's last book follows the same per-account pattern, but raises no change
 * event.
 */
using System.ComponentModel;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace AlmeBex.Services;

public sealed partial class LocalAskJasSettings
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Per-account key (the signed-in user id), else the default key.</summary>
    private string CurrentKey => _auth?.CurrentUserId is { } userId ? userId.ToString() : DefaultKey;

    /// <summary>
    /// CurrentKey is worked out again on every read, so these getters follow whoever is signed in
    /// right now. An account with no entry gets DefaultRate and DefaultUseCloudVoice, or null for
    /// the conversation fields.
    /// </summary>
    public double Rate => _byUser.GetValueOrDefault(CurrentKey, DefaultRate);
    public bool UseCloudVoice => _cloudVoiceByUser.GetValueOrDefault(CurrentKey, DefaultUseCloudVoice);
    public string? LastConversationId => _lastConversationByUser.GetValueOrDefault(CurrentKey);
    public string? LastConversationMode => _lastConversationModeByUser.GetValueOrDefault(CurrentKey);

    private readonly Dictionary<string, bool> _speakRepliesByUser = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// An account with no entry reads false, because that is the default value of bool.
    /// </summary>
    public bool SpeakReplies => _speakRepliesByUser.GetValueOrDefault(CurrentKey);

    /// <summary>
    /// Like the other setters, this writes under the current account's key, saves every account's
    /// settings and notifies once.
    /// </summary>
    public void SetSpeakReplies(bool speakReplies)
    {
        _speakRepliesByUser[CurrentKey] = speakReplies;
        Save(nameof(SpeakReplies));
    }

    public void SetRate(double rate)
    {
        _byUser[CurrentKey] = rate;
        Save(nameof(Rate));
    }

    public void SetUseCloudVoice(bool useCloudVoice)
    {
        _cloudVoiceByUser[CurrentKey] = useCloudVoice;
        Save(nameof(UseCloudVoice));
    }

    /// <summary>Null forgets the conversation (and its mode).</summary>
    public void SetLastConversation(string? conversationId, string? mode)
    {
        // The key is read once, so that both dictionaries change under the same account even if
        // sign-in changes during the call.
        var key = CurrentKey;
        if (conversationId is null)
        {
            _lastConversationByUser.Remove(key);
            _lastConversationModeByUser.Remove(key);
        }
        else
        {
            _lastConversationByUser[key] = conversationId;
            // A null mode removes the old mode, so a mode from an earlier conversation is never
            // paired with the new id.
            if (mode is null)
                _lastConversationModeByUser.Remove(key);
            else
                _lastConversationModeByUser[key] = mode;
        }
        // A single notification named LastConversationId covers the mode change as well.
        // LastConversationMode raises no event of its own.
        Save(nameof(LastConversationId));
    }

    private void Load()
    {
        // Missing / unparseable file → defaults for every account.
        try
        {
            // The file holding the JSON literal null also deserializes to null and leaves every
            // default in place.
            if (!File.Exists(_filePath) || JsonSerializer.Deserialize<Stored>(File.ReadAllText(_filePath)) is not { } stored)
                return;
            // File entries overwrite entries with the same key. A section that is absent or null
            // is skipped through the empty fallback.
            foreach (var (key, value) in stored.Rate ?? []) _byUser[key] = value;
            foreach (var (key, value) in stored.CloudVoice ?? []) _cloudVoiceByUser[key] = value;
            foreach (var (key, value) in stored.LastConversation ?? []) _lastConversationByUser[key] = value;
            foreach (var (key, value) in stored.LastConversationMode ?? []) _lastConversationModeByUser[key] = value;
            foreach (var (key, value) in stored.SpeakReplies ?? []) _speakRepliesByUser[key] = value;
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Failed to load persisted Ask Jas settings from {Path}.", _filePath);
        }
    }

    private void Save(string changed)
    {
        try
        {
            // The config directory is created first, because WriteAllText fails when the folder
            // does not exist.
            Directory.CreateDirectory(Core.LocalPaths.Config);
            File.WriteAllText(_filePath, JsonSerializer.Serialize(
                new Stored(_byUser, _cloudVoiceByUser, _lastConversationByUser, _lastConversationModeByUser, _speakRepliesByUser),
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Failed to save persisted Ask Jas settings to {Path}.", _filePath);
        }
        // This is raised after the try/catch, so listeners hear about the change even when the
        // write failed. The new value still lives in memory until the app exits.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(changed));
    }

    /// <summary>
    /// This is the JSON file's shape. Each section is nullable, so a file that lacks one still
    /// loads.
    /// </summary>
    private sealed record Stored(
        Dictionary<string, double>? Rate,
        Dictionary<string, bool>? CloudVoice,
        Dictionary<string, string>? LastConversation,
        Dictionary<string, string>? LastConversationMode,
        Dictionary<string, bool>? SpeakReplies);
}

public sealed partial class LocalEditorLastBookSettings
{
    /// <summary>
    /// This maps each account key to the book the editor last had open. Keys ignore case, as they
    /// do for the Ask Jas settings.
    /// </summary>
    private readonly Dictionary<string, Guid> _byUser = new(StringComparer.OrdinalIgnoreCase);

    private string CurrentKey => _auth?.CurrentUserId is { } userId ? userId.ToString() : DefaultKey;

    public Guid? LastBookId => _byUser.TryGetValue(CurrentKey, out var bookId) ? bookId : null;

    /// <summary>Null forgets the book.</summary>
    public void SetLastBookId(Guid? bookId)
    {
        // Passing null removes the current account's entry, so LastBookId then reads null.
        if (bookId is { } id)
            _byUser[CurrentKey] = id;
        else
            _byUser.Remove(CurrentKey);
        try
        {
            Directory.CreateDirectory(Core.LocalPaths.Config);
            // The whole map is written as a flat JSON object of keys to Guids. Nothing is
            // notified.
            File.WriteAllText(_filePath, JsonSerializer.Serialize(_byUser));
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Failed to save the editor's last book to {Path}.", _filePath);
        }
    }

    private void Load()
    {
        try
        {
            // Loaded entries are merged over whatever the dictionary already holds. A failed read
            // leaves it as it was.
            if (File.Exists(_filePath) && JsonSerializer.Deserialize<Dictionary<string, Guid>>(File.ReadAllText(_filePath)) is { } loaded)
                foreach (var (key, value) in loaded)
                    _byUser[key] = value;
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Failed to load the editor's last book from {Path}.", _filePath);
        }
    }
}
