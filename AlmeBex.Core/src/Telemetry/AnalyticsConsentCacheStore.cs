using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace AlmeBex.Core.Telemetry;

/// <summary>
/// The last <i>server-decided</i> analytics answer for the install — what lets the opt-out
/// posture apply before a sign-in has loaded the account's decision this launch.
///
/// <para>One record per install, no user handling. The file is overwritten whenever the signed-in
/// account changes; <see cref="ClearOnSignOut"/> is the sign-out half of that rule.</para>
///
/// <para>It records only what the account itself decided — a signed-in launch's own answer.</para>
///
/// <para>A missing, unreadable, version-mismatched, or wrong-account file means "no answer" —
/// the default posture applies.</para>
/// </summary>
public sealed partial class AnalyticsConsentCacheStore
{
    private readonly string filePath;

    // Guards the whole read-modify-write rather than the entry alone: RecordLiveAnswer and
    // ClearOnSignOut are reached from different tasks, and the entry is readable while a
    // RecordLiveAnswer still runs.
    private readonly object gate = new();

    /// <summary>
    /// Always replaced whole, never mutated, and written only under the gate. Being volatile lets
    /// Current read it without the lock and still see the latest published entry.
    /// </summary>
    private volatile AnalyticsConsentCache.Entry current = AnalyticsConsentCache.Entry.Empty;

    // The file's contents as last loaded or written. A re-record only rewrites the file when
    // the new content is a change.
    private string loadedRaw = string.Empty;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public AnalyticsConsentCacheStore(string configDir) =>
        filePath = Path.Combine(configDir, AnalyticsConsentCache.CacheFileName);

    /// <summary>The entry in force right now, whether recorded this session or loaded this launch.</summary>
    public AnalyticsConsentCache.Entry Current => current;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load()
    {
        // Load shares the gate, so it cannot interleave with a record or a clear and leave
        // loadedRaw and current describing different contents.
        lock (gate)
        {
            try
            {
                // A file deleted between Exists and ReadAllText throws, and the catch below turns
                // that into the empty, no-answer case.
                loadedRaw = File.Exists(filePath) ? File.ReadAllText(filePath) : string.Empty;
            }
            catch
            {
                // Unreadable is the same as absent: no answer, default posture applies.
                loadedRaw = string.Empty;
            }

            current = Parse(loadedRaw);
        }
    }

    /// <summary>
    /// Replaces the record from a live account-record answer — the account's own decision for
    /// <i>this</i> account.
    ///
    /// <para>The record is overwritten whenever the account changes, so the cache never names one
    /// account while telling another's answer. <c>consented == false</c> yields an empty
    /// <c>analytics_consent_decisions</c> list.</para>
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RecordLiveAnswer(
        Guid? authUserId, Guid? familyId, Guid? userId, bool consented)
    {
        // Declined: recorded as declined, never as unknown.
        var rawConsent = consented ? Raw(AnalyticsConsentCache.AnalyticsConsentDecision) : "[]";

        // Built before taking the lock, because only the compare-and-write of loadedRaw needs the
        // gate.
        var json = $$"""
            {
              "version": 1,
              "auth_user_id": {{Raw(authUserId?.ToString("D"))}},
              "authoritative": true,
              "family_id": {{Raw(familyId?.ToString("D"))}},
              "user_id": {{Raw(userId?.ToString("D"))}},
              "consented": {{Raw(consented)}},
              "analytics_consent_decisions": {{rawConsent}},
              "answered_at": {{Raw(AnalyticsConsentCache.Now())}}
            }
            """;

        lock (gate)
        {
            if (json == loadedRaw)
                return;
            // The file is written first. If WriteRecord throws, loadedRaw and current stay
            // unchanged and still match what is on disk.
            WriteRecord(json);
            loadedRaw = json;
            current = Parse(loadedRaw);
        }
    }

    /// <summary>
    /// Overwrites the record when the account supplying it signs out. The install keeps the default
    /// "unsigned" posture for the next launch until a sign-in loads that account's decision again.
    /// Quiet no-op when absent, already unsigned, or recorded for another account.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearOnSignOut(Guid? signedOutAuthUserId)
    {
        // Keeps version 1 so the cleared record still parses as the current format rather than as
        // a mismatched one. Every account field is null.
        var json = $$"""
            {
              "version": 1,
              "auth_user_id": null,
              "authoritative": null,
              "family_id": null,
              "user_id": null,
              "consented": null,
              "answered_at": {{Raw(AnalyticsConsentCache.Now())}}
            }
            """;

        lock (gate)
        {
            // Nothing has been loaded or written, so there is no record to clear.
            if (loadedRaw.Length == 0)
                return;

            var parsed = Parse(loadedRaw);

            // A record that never named an account is not evidence about this one. And a floor
            // record says nothing about analytics, so it answers for no account at all and
            // survives every sign-out.
            if (!parsed.LastSeenAt.HasValue ||
                parsed.CameFromFloorConsent ||
                parsed.AppliesTo is not { } recordedFor ||
                recordedFor != signedOutAuthUserId)
            {
                return;
            }

            {
                // Same order as RecordLiveAnswer: the file first, then the in-memory copies, so a
                // failed write leaves memory matching the file.
                WriteRecord(json);
                loadedRaw = json;
                current = Parse(loadedRaw);
            }
        }
    }

    /// <summary>A JSON literal for one value.</summary>
    private static string Raw(object? value) => JsonSerializer.Serialize(value);

    /// <summary>Writes the whole record through a temporary file, so a reader never sees half of it.</summary>
    private void WriteRecord(string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        var temp = filePath + ".tmp";
        File.WriteAllText(temp, json);
        File.Move(temp, filePath, overwrite: true);
    }

    /// <summary>A version-1 record as an entry; anything else is no answer.</summary>
    private static AnalyticsConsentCache.Entry Parse(string raw)
    {
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            if (!root.TryGetProperty("version", out var version) || version.GetInt32() != 1)
                return AnalyticsConsentCache.Entry.Empty;
            Guid? Id(string name) => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? Guid.Parse(v.GetString()!) : null;
            bool? Flag(string name) => root.TryGetProperty(name, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? v.GetBoolean() : null;
            return new AnalyticsConsentCache.Entry(Id("auth_user_id") ?? Guid.Empty, Flag("consented") == true,
                Id("family_id"), Id("user_id"))
            {
                LastSeenAt = root.TryGetProperty("answered_at", out var at) && at.ValueKind == JsonValueKind.String
                    ? at.GetDateTimeOffset() : null,
                CameFromFloorConsent = Flag("authoritative") == false,
            };
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException)
        {
            return AnalyticsConsentCache.Entry.Empty;
        }
    }
}
