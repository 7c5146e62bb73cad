using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Connectivity;
using AlmeBex.Core.CloudBackend.Data.LocalMirror;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Sync;

/// <summary>
/// ISyncEngine — foreground periodic pull plus connectivity changes.
/// Pull fetches remote books, pages and reading sessions and upserts
/// them into the local mirror. Push drains each offline outbox.
/// </summary>
public sealed partial class SyncEngine : ISyncEngine, IDisposable, IAsyncDisposable
{
    private static readonly TimeSpan PollInterval;
    private static readonly TimeSpan SessionWindow;
    private static readonly TimeSpan TimerCallbackDrainTimeout;
    private static readonly TimeSpan SyncDrainTimeout;

    private readonly IConnectivity _conn;
    private readonly ILocalMirror _mirror;
    private readonly IAuthService _auth;
    private readonly SupabaseBookRepository _books;
    private readonly SupabasePageRepository _pages;
    private readonly SupabaseSessionRepository _sessions;
    private readonly IEnumerable<IOfflineOutbox> _outboxes;
    private readonly ILogger<SyncEngine> _logger;
    /// <summary>
    /// One permit, so at most one caller holds the gate at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Guards Status and _disposed so a status check and its update happen together.
    /// </summary>
    private readonly object _stateLock = new();

    private bool _started;

    private Timer? _timer;
    private CancellationTokenSource? _lifetime;
    private bool _disposed;

    public SyncEngine(
        IConnectivity conn,
        ILocalMirror mirror,
        IAuthService auth,
        SupabaseBookRepository books,
        SupabasePageRepository pages,
        SupabaseSessionRepository sessions,
        IEnumerable<IOfflineOutbox> outboxes,
        ILogger<SyncEngine> logger)
    {
        _conn = conn;
        _mirror = mirror;
        _auth = auth;
        _books = books;
        _pages = pages;
        _sessions = sessions;
        _outboxes = outboxes;
        _logger = logger;
    }

    public SyncStatus Status { get; private set; }
    public event EventHandler<SyncStatusChangedEventArgs>? StatusChanged;
    public event EventHandler<SyncProgressEventArgs>? Progress;

    private void OnConnectivityChanged(object? sender, bool online)
    {
        // Losing the connection triggers nothing; only coming back online starts a tick.
        if (!online) return;
        StartTick();
    }

    private bool IsFamilyAdmin
    {
        get
        {
            var member = _auth.CurrentAccount?.Member;
            // A missing account or member gives false, and an admin who is not active does not
            // count.
            return member is { Role: MemberRole.Admin, IsActive: true };
        }
    }

    private void SetStatus(SyncStatus status, string? error = null)
    {
        SyncStatusChangedEventArgs ea;
        lock (_stateLock)
        {
            // Skipping unchanged values means listeners see each transition once; after disposal
            // no more events are raised.
            if (_disposed || Status == status) return;
            Status = status;
            ea = new SyncStatusChangedEventArgs(status, error);
        }
        // Raised outside the lock, so a slow handler never keeps other threads waiting on
        // _stateLock.
        StatusChanged?.Invoke(this, ea);
    }

    /// <summary>
    /// Raised on the calling thread without locking; current and total stay null when the count is
    /// unknown.
    /// </summary>
    private void ReportProgress(string description,
        int? current = null, int? total = null)
        => Progress?.Invoke(this,
            new SyncProgressEventArgs(description, current, total));
}
