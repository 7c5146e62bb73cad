using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Repositories;

namespace AlmeBex.Core.CloudBackend.Reminders;

/// <summary>
/// ReminderLocalHour and ReminderLocalMinute are read in Timezone, which is an IANA zone id as in
/// the defaults.
/// </summary>
public sealed record ReadingReminderSettings(
    bool   RemindersEnabled,
    int    ReminderLocalHour,
    int    ReminderLocalMinute,
    bool   StreakNudgesEnabled,
    string Timezone);

public sealed class ReadingReminderService : IReadingReminderService
{
    /// <summary>
    /// Both switches default to off, so no reminder or nudge goes out until the reader turns one
    /// on. The default time is 20:30.
    /// </summary>
    private static readonly ReadingReminderSettings Defaults =
        new(false, 20, 30, false, "America/Los_Angeles");

    private readonly Supabase.Client _supabase;
    private readonly IAuthService _auth;
    private readonly ILogger<ReadingReminderService> _logger;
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
}
