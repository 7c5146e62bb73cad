/*
 * Reads and writes a family's reading-reminder settings in a Supabase family-settings table,
 * caching the last result in memory. GetAsync serves the cache unless a refresh is asked for, and
 * falls back to the cache or defaults when no family is signed in, no row exists or the read
 * fails. SaveAsync overwrites only the reminder fields of the row, upserts it and updates the
 * cache. EnsureTimezoneCurrentAsync saves only when the device zone differs from the stored one.
 */
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Repositories;

namespace AlmeBex.Core.CloudBackend.Reminders;

public sealed record ReadingReminderSettings(
    bool   RemindersEnabled,
    int    ReminderLocalHour,
    int    ReminderLocalMinute,
    bool   StreakNudgesEnabled,
    string Timezone);

public sealed class ReadingReminderService : IReadingReminderService
{
    /// <summary>
    /// Used when there is no settings row, or when nothing is cached and either no family is signed
    /// in or the read fails; reminders and nudges off at 20:30.
    /// </summary>
    private static readonly ReadingReminderSettings Defaults =
        new(false, 20, 30, false, "America/Los_Angeles");

    private readonly Supabase.Client _supabase;
    private readonly IAuthService _auth;
    private readonly ILogger<ReadingReminderService> _logger;
    /// <summary>
    /// Holds the last settings read or saved; it is null until then, so the first GetAsync call
    /// goes to the server.
    /// </summary>
    private ReadingReminderSettings _cached;

    public ReadingReminderService(
        Supabase.Client supabase,
        IAuthService auth,
        ILogger<ReadingReminderService> logger)
    {
        _supabase = supabase;
        _auth = auth;
        _logger = logger;
    }

    public async Task<ReadingReminderSettings> GetAsync(bool refresh = false, CancellationToken ct = default)
    {
        if (!refresh && _cached is not null) return _cached;
        if (await _auth.GetFamilyIdAsync(ct) is not { } familyId) return _cached ?? Defaults;
        try
        {
            var row = await Settings(ct).GetByFamilyIdAsync(familyId);
            _cached = row is null ? Defaults
                : new(row.RemindersEnabled, row.ReminderLocalHour, row.ReminderLocalMinute, row.StreakNudgesEnabled, row.Timezone);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Cancellation propagates, but any other read failure is logged and the previous
            // cache, or the defaults, is returned without touching the cache.
            _logger.LogWarning(e, "Reading reminder settings could not be read");
            return _cached ?? Defaults;
        }
        return _cached;
    }

    public async Task SaveAsync(ReadingReminderSettings settings, CancellationToken ct = default)
    {
        var familyId = await _auth.GetFamilyIdAsync(ct) ?? throw new InvalidOperationException("No family is signed in.");
        // Read first, so the row's other settings are written back as they are.
        var row = await Settings(ct).GetByFamilyIdAsync(familyId) ?? new SupabaseFamilySettingsRow { FamilyId = familyId };
        row.RemindersEnabled = settings.RemindersEnabled;
        row.ReminderLocalHour = settings.ReminderLocalHour;
        row.ReminderLocalMinute = settings.ReminderLocalMinute;
        row.StreakNudgesEnabled = settings.StreakNudgesEnabled;
        row.Timezone = settings.Timezone;
        await _supabase.From<SupabaseFamilySettingsRow>().Upsert(row, cancellationToken: ct);
        _cached = settings;
    }

    /// <summary>Stores this device's IANA zone when the family's settings name another.</summary>
    public async Task EnsureTimezoneCurrentAsync(CancellationToken ct = default)
    {
        var zone = TimeZoneInfo.Local.Id;
        // On Windows the local id is a Windows zone name, so it is converted to IANA when
        // possible, e.g. Pacific Standard Time to America/Los_Angeles; otherwise the original id
        // is kept.
        if (!TimeZoneInfo.Local.HasIanaId && TimeZoneInfo.TryConvertWindowsIdToIanaId(zone, out var iana)) zone = iana;
        if (await _auth.GetFamilyIdAsync(ct) is null) return;
        // Refreshes so the comparison uses the stored value rather than a stale cache.
        var current = await GetAsync(refresh: true, ct);
        if (current.Timezone != zone) await SaveAsync(current with { Timezone = zone }, ct);
    }

    /// <summary>
    /// Builds a fresh repository per call over a query bound to the caller's token.
    /// </summary>
    private SupabaseFamilySettingsRepository Settings(CancellationToken ct) =>
        new(_supabase.From<SupabaseFamilySettingsRow>().CancellableFor(ct));
}
