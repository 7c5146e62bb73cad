using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Connectivity;
using AlmeBex.Core.CloudBackend.Data.LocalMirror;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Data.Sync;

namespace AlmeBex.Core.CloudBackend.Reminders;

/// <summary>
/// Acts both as the reading-activity service and as an offline outbox, so one instance records
/// activity and also serves the queue for later sync.
/// </summary>
public sealed class ReadingActivityService : IReadingActivityService, IOfflineOutbox
{
    private const string EntityType = "ReadingActivity";
    private const int MaxAttempts  = 8;

    private readonly Supabase.Client _supabase;
    private readonly IAuthService _auth;
    private readonly ILocalMirror _mirror;
    private readonly IConnectivity _conn;
    private readonly ILogger<ReadingActivityService> _logger;

    public ReadingActivityService(
        Supabase.Client supabase,
        IAuthService auth,
        ILocalMirror mirror,
        IConnectivity conn,
        ILogger<ReadingActivityService> logger)
    {
        _supabase = supabase;
        _auth     = auth;
        _mirror   = mirror;
        _conn     = conn;
        _logger   = logger;
    }

    /// <summary>
    /// LocalDate is a string rather than a timestamp, so the payload carries a calendar date with
    /// no offset attached.
    /// </summary>
    private sealed record ActivityPayload(string Kind, string LocalDate);
}
