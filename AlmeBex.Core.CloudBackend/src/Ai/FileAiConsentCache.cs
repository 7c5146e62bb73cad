/*
 * Persists one AI consent answer and its family id as a small JSON file, and reads or deletes it.
 * Save, Load and Clear share a lock on one instance, and every failure is swallowed: Save and
 * Clear do nothing, and Load reports Unknown with no family.
 */
using System;
using System.Text.Json;
using AlmeBex.Core.Ai;
using AlmeBex.Core.Telemetry;

namespace AlmeBex.Core.CloudBackend.Ai;

/// <summary>
/// File-backed store for the AI consent cache.
/// </summary>
public sealed class FileAiConsentCache : IAiConsentCache
{
    private readonly string _filePath;
    private readonly object _gate = new();

    public FileAiConsentCache()
        : this(System.IO.Path.Combine(LocalPaths.Config, "ai-consent-cache.json"))
    {
    }

    public FileAiConsentCache(string filePath) => _filePath = filePath;

    public void Save(Guid familyId, AiConsentState state)
    {
        try
        {
            // Only Allowed is stored as true, so saving either Unknown or Denied reads back from
            // Load as Denied.
            var record = new Record(state == AiConsentState.Allowed, familyId);
            // Writing to a side file and then moving it over the target replaces the cache in one
            // step, so a failed write leaves the previous file intact.
            var tmp = _filePath + ".tmp";
            lock (_gate)
            {
                System.IO.File.WriteAllText(tmp, JsonSerializer.Serialize(record));
                System.IO.File.Move(tmp, _filePath, overwrite: true);
            }
        }
        catch (Exception) { /* cache write is best-effort */ }
    }

    public (AiConsentState State, Guid? FamilyId) Load()
    {
        try
        {
            lock (_gate)
            {
                if (!System.IO.File.Exists(_filePath)) return (AiConsentState.Unknown, null);
                var record = JsonSerializer.Deserialize<Record>(System.IO.File.ReadAllText(_filePath));
                if (record is null) return (AiConsentState.Unknown, null);
                return (record.Allowed ? AiConsentState.Allowed : AiConsentState.Denied, record.FamilyId);
            }
        }
        catch (Exception) { return (AiConsentState.Unknown, null); }
    }

    private sealed record Record(bool Allowed, Guid FamilyId);

    public void Clear()
    {
        try
        {
            lock (_gate)
            {
                if (System.IO.File.Exists(_filePath))
                {
                    System.IO.File.Delete(_filePath);
                }
            }
        }
        catch (Exception) { /* best-effort */ }
    }
}
