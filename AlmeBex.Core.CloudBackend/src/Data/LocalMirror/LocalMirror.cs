/*
 * Keeps a local SQLite copy of users, books, pages, reading sessions, analyses and sync queue
 * entries, and answers reads from it. Public operations go through ReadAsync or WriteAsync, which
 * return a fixed fallback value and do nothing when the mirror is disabled. Otherwise they first
 * run EnsureCreatedAsync, which sets up the schema once, and then open a fresh context. Writes are
 * serialized by one gate and run in one transaction, with upserts sent as raw INSERT OR REPLACE
 * commands on that transaction's connection and deletes as EF bulk deletes. A stored schema
 * version that differs from SchemaVersion makes the file be rebuilt empty.
 */
using System;
using System.Threading;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.LocalMirror;

/// <summary>
/// Implements <see cref="ILocalMirror"/> with EF Core against the local-mirror SQLite
/// file, opening a short-lived scoped <see cref="AlmeBexLocalDbContext"/> per operation
/// from the injected factory.
/// </summary>
public sealed partial class LocalMirror : ILocalMirror
{
    /// <summary>
    /// Being a public const, this value is copied into assemblies that reference it, so they see a
    /// change only after they are rebuilt.
    /// </summary>
    public const int SchemaVersion = 7;

    /// <summary>
    /// Caps how many ids go into one IN query; for example, 1200 session ids are sent as batches of
    /// 500, 500 and 200.
    /// </summary>
    private const int AnalysisBatchSize = 500;

    private readonly IDbContextFactory<AlmeBexLocalDbContext> _factory;
    private readonly ILogger<LocalMirror> _logger;
    private readonly TimeProvider _time;
    /// <summary>
    /// A count of one lets only one caller at a time run the guarded section.
    /// </summary>
    private readonly SemaphoreSlim _schemaGate = new(1, 1);
    /// <summary>
    /// Volatile so a thread reading it outside the gate sees another thread's latest write.
    /// </summary>
    private volatile bool _schemaReady;
    /// <summary>
    /// A separate one-slot gate, so writes and schema setup wait on different locks.
    /// </summary>
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private readonly bool _queryCompilationSupported;
    /// <summary>
    /// Zero until the disabled notice is first logged, then set to one by Interlocked.Exchange.
    /// </summary>
    private int _disabledNoticeLogged;

    public bool IsEnabled {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get;
    }

    /// <summary>
    /// Defaults query compilation support to whether the runtime can generate code dynamically.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public LocalMirror(IDbContextFactory<AlmeBexLocalDbContext> factory, ILogger<LocalMirror> logger)
        : this(factory, logger, System.Runtime.CompilerServices.RuntimeFeature.IsDynamicCodeSupported)
    {
    }

    /// <summary>
    /// Uses the system clock; tests or hosts can pass their own TimeProvider through the next
    /// overload.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public LocalMirror(IDbContextFactory<AlmeBexLocalDbContext> factory, ILogger<LocalMirror> logger, bool queryCompilationSupported)
        : this(factory, logger, queryCompilationSupported, TimeProvider.System)
    {
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
public LocalMirror(IDbContextFactory<AlmeBexLocalDbContext> factory, ILogger<LocalMirror> logger, bool queryCompilationSupported, TimeProvider time)
    {
        _factory = factory;
        _logger = logger;
        _queryCompilationSupported = queryCompilationSupported;
        _time = time;
        // EF Core compiles every LINQ query at run time, so without that the mirror stays off.
        IsEnabled = queryCompilationSupported;
        Disabled = !queryCompilationSupported;
    }

    private bool Disabled {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get;
    }

    /// <summary>True (after logging it once) when the mirror is off and the call should do nothing.</summary>
    private bool SkipWhenDisabled()
    {
        // When enabled, returns false without touching the log flag.
        if (!Disabled) return false;
        // Exchange returns the old value, so only the first caller sees 0 and logs; every later
        // call gets 1 and stays silent.
        if (Interlocked.Exchange(ref _disabledNoticeLogged, 1) == 0)
            _logger.LogInformation("Local mirror disabled: EF Core query compilation is not supported on this platform.");
        return true;
    }

    public async Task EnsureCreatedAsync(CancellationToken ct = default)
    {
        // Fast path: once the schema is ready, callers skip the gate entirely.
        if (_schemaReady || SkipWhenDisabled()) return;
        await _schemaGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked again inside the gate, because another caller may have finished setup while
            // this one waited.
            if (_schemaReady) return;
            await using var db = await _factory.CreateDbContextAsync(ct).ConfigureAwait(false);
            var conn = db.Database.GetDbConnection();
            await conn.OpenAsync(ct).ConfigureAwait(false);
            long version;
            await using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "PRAGMA user_version;";
                // Microsoft.Data.Sqlite returns SQLite integers as long; a brand-new file reports
                // 0, so it never matches and is always built.
                version = (long)(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false))!;
            }
            // The version check's connection is closed before the database may be deleted and
            // recreated.
            await conn.CloseAsync().ConfigureAwait(false);
            // For example, a file stamped 6 when SchemaVersion is 7 is deleted, recreated from the
            // model and stamped 7.
            if (version != SchemaVersion)
            {
                // The mirror is only a cache: a file of another schema version is rebuilt empty.
                _logger.LogInformation("Local mirror schema {Old} -> {New}: recreating.", version, SchemaVersion);
                await db.Database.EnsureDeletedAsync(ct).ConfigureAwait(false);
                await db.Database.EnsureCreatedAsync(ct).ConfigureAwait(false);
                // Stamped after creation, so the next start reads a matching version and leaves
                // the file alone.
                await db.Database.ExecuteSqlRawAsync($"PRAGMA user_version = {SchemaVersion};", ct).ConfigureAwait(false);
            }
            // Set only after every step succeeds; if one throws, the flag stays false and the next
            // call tries the setup again.
            _schemaReady = true;
        }
        finally
        {
            _schemaGate.Release();
        }
    }

    /// <summary>
    /// Every read gets its own context and disposes it afterwards, so tracked state never carries
    /// over between calls.
    /// </summary>
    private async Task<T> ReadAsync<T>(Func<AlmeBexLocalDbContext, Task<T>> read, T whenDisabled, CancellationToken ct)
    {
        if (SkipWhenDisabled()) return whenDisabled;
        await EnsureCreatedAsync(ct).ConfigureAwait(false);
        await using var db = await _factory.CreateDbContextAsync(ct).ConfigureAwait(false);
        return await read(db).ConfigureAwait(false);
    }

    /// <summary>Runs one write transaction under the write gate; returns what the write returns.</summary>
    private async Task<int> WriteAsync(Func<AlmeBexLocalDbContext, SqliteTransaction, Task<int>> write, CancellationToken ct)
    {
        // A disabled mirror reports 0 rows affected.
        if (SkipWhenDisabled()) return 0;
        // Schema setup runs before the write gate is taken, so a writer never holds both gates at
        // once.
        await EnsureCreatedAsync(ct).ConfigureAwait(false);
        await _writeGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var db = await _factory.CreateDbContextAsync(ct).ConfigureAwait(false);
            // The EF bulk deletes and the raw upsert commands share this transaction, so a replace
            // operation commits as one unit.
            await using var tx = await db.Database.BeginTransactionAsync(ct).ConfigureAwait(false);
            // The cast exposes the SQLite transaction and its connection, which UpsertAsync needs
            // to build raw commands.
            var result = await write(db, (SqliteTransaction)tx.GetDbTransaction()).ConfigureAwait(false);
            // If the write throws, the commit is skipped and disposing the transaction rolls it
            // back.
            await tx.CommitAsync(ct).ConfigureAwait(false);
            return result;
        }
        finally
        {
            _writeGate.Release();
        }
    }

    /// <summary>
    /// Plain SQL upsert binding every column, so the context's column defaults never replace a
    /// model value. The VALUES list follows the bind order, which matches the column list.
    /// </summary>
    private static async Task<int> UpsertAsync<T>(SqliteTransaction tx, string table, string columns,
        Action<SqliteCommand, T> bind, IEnumerable<T> rows, CancellationToken ct)
    {
        // An empty row list sends no commands.
        foreach (var row in rows)
        {
            await using var cmd = tx.Connection!.CreateCommand();
            cmd.Transaction = tx;
            bind(cmd, row);
            // The parameter names come straight from bind, so for a bind that adds parameters
            // named a and b the list reads VALUES (a, b). INSERT OR REPLACE removes any row that
            // clashes on a unique key and inserts the new one.
            cmd.CommandText = $"INSERT OR REPLACE INTO {table} ({columns}) VALUES ({string.Join(", ", cmd.Parameters.Cast<SqliteParameter>().Select(p => p.ParameterName))});";
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        // Upserts always report 0, so WriteAsync returns 0 for every upsert caller.
        return 0;
    }

    public Task UpsertUserAsync(User user, CancellationToken ct = default) =>
        WriteAsync((_, tx) => UpsertAsync(tx, "Users", SqliteMirrorRows.UserColumns, SqliteMirrorRows.BindUser, [user], ct), ct);

    public Task<User?> GetUserByAuthIdAsync(Guid authUserId, CancellationToken ct = default) =>
        ReadAsync(db => db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.AuthUserId == authUserId, ct), null, ct);

    public Task DeleteUserByAuthIdAsync(Guid authUserId, CancellationToken ct = default) =>
        WriteAsync((db, _) => db.Users.IgnoreQueryFilters().Where(u => u.AuthUserId == authUserId).ExecuteDeleteAsync(ct), ct);

    public Task ReplaceFamilyBooksAsync(Guid familyId, IReadOnlyList<Book> books, CancellationToken ct = default) =>
        WriteAsync(async (db, tx) =>
        {
            // Books of this family whose ids are missing from the list are deleted first, then the
            // listed books are upserted; an empty list therefore removes all the family's books.
            var keep = books.Select(b => b.Id).ToList();
            await db.Books.IgnoreQueryFilters().Where(b => b.FamilyId == familyId && !keep.Contains(b.Id)).ExecuteDeleteAsync(ct).ConfigureAwait(false);
            return await UpsertAsync(tx, "Books", SqliteMirrorRows.BookColumns, SqliteMirrorRows.BindBook, books, ct).ConfigureAwait(false);
        }, ct);

    public Task<IReadOnlyList<Book>> GetFamilyBooksAsync(Guid familyId, CancellationToken ct = default) =>
        ReadAsync<IReadOnlyList<Book>>(async db => await db.Books.AsNoTracking().Where(b => b.FamilyId == familyId).ToListAsync(ct).ConfigureAwait(false), [], ct);

    public Task<Book?> GetBookAsync(Guid bookId, CancellationToken ct = default) =>
        ReadAsync(db => db.Books.AsNoTracking().FirstOrDefaultAsync(b => b.Id == bookId, ct), null, ct);

    public Task ReplaceBookPagesAsync(Guid bookId, IReadOnlyList<Page> pages, CancellationToken ct = default) =>
        WriteAsync(async (db, tx) =>
        {
            // Same replace pattern as for books: pages of this book not in the list are deleted,
            // then the listed pages are upserted.
            var keep = pages.Select(p => p.Id).ToList();
            await db.Pages.Where(p => p.BookId == bookId && !keep.Contains(p.Id)).ExecuteDeleteAsync(ct).ConfigureAwait(false);
            return await UpsertAsync(tx, "Pages", SqliteMirrorRows.PageColumns, SqliteMirrorRows.BindPage, pages, ct).ConfigureAwait(false);
        }, ct);

    public Task<IReadOnlyList<Page>> GetBookPagesAsync(Guid bookId, CancellationToken ct = default) =>
        ReadAsync<IReadOnlyList<Page>>(async db => await db.Pages.AsNoTracking().Where(p => p.BookId == bookId).OrderBy(p => p.PageNumber).ToListAsync(ct).ConfigureAwait(false), [], ct);

    public Task<int> DeleteOrphanPagesAsync(CancellationToken ct = default) =>
        WriteAsync((db, _) => db.Pages.Where(p => !db.Books.IgnoreQueryFilters().Any(b => b.Id == p.BookId)).ExecuteDeleteAsync(ct), ct);

    public Task UpsertSessionsAsync(IReadOnlyList<ReadingSession> sessions, CancellationToken ct = default) =>
        WriteAsync((_, tx) => UpsertAsync(tx, "ReadingSessions", SqliteMirrorRows.SessionColumns, SqliteMirrorRows.BindSession, sessions, ct), ct);

    public Task UpsertSessionAsync(ReadingSession session, CancellationToken ct = default) =>
        UpsertSessionsAsync([session], ct);

    public Task<ReadingSession?> GetSessionAsync(Guid sessionId, CancellationToken ct = default) =>
        ReadAsync(db => db.ReadingSessions.AsNoTracking().FirstOrDefaultAsync(s => s.Id == sessionId, ct), null, ct);

    public Task<IReadOnlyList<ReadingSession>> GetSessionsForUserAsync(Guid userId,
        DateTimeOffset? from, DateTimeOffset? to, CancellationToken ct = default) =>
        ReadAsync(async db => InRange(await db.ReadingSessions.AsNoTracking().Where(s => s.UserId == userId).ToListAsync(ct).ConfigureAwait(false), from, to), [], ct);

    public Task<IReadOnlyList<ReadingSession>> GetAllSessionsAsync(DateTimeOffset? from,
        DateTimeOffset? to, CancellationToken ct = default) =>
        ReadAsync(async db => InRange(await db.ReadingSessions.AsNoTracking().ToListAsync(ct).ConfigureAwait(false), from, to), [], ct);

    /// <summary>SQLite cannot compare DateTimeOffset values in SQL, so the time window is applied here.</summary>
    private static IReadOnlyList<ReadingSession> InRange(List<ReadingSession> sessions, DateTimeOffset? from, DateTimeOffset? to) =>
        sessions.Where(s => (from is null || s.StartedAt >= from) && (to is null || s.StartedAt <= to)).OrderBy(s => s.StartedAt).ToList();

    public Task DeleteSessionAsync(Guid sessionId, CancellationToken ct = default) =>
        DeleteSessionsAsync([sessionId], ct);

    /// <summary>Removes the sessions and their analyses; returns the number of sessions removed.</summary>
    public Task<int> DeleteSessionsAsync(IReadOnlyCollection<Guid> sessionIds, CancellationToken ct = default) =>
        WriteAsync(async (db, _) =>
        {
            var deleted = 0;
            // Each batch removes the analyses first and then their sessions, so no analysis is
            // left for a removed session.
            foreach (var batch in sessionIds.Chunk(AnalysisBatchSize))
            {
                await db.Analyses.Where(a => batch.Contains(a.SessionId)).ExecuteDeleteAsync(ct).ConfigureAwait(false);
                // Only session rows are counted; deleted analyses are not added to the total.
                deleted += await db.ReadingSessions.Where(s => batch.Contains(s.Id)).ExecuteDeleteAsync(ct).ConfigureAwait(false);
            }
            return deleted;
        }, ct);

    public Task UpsertAnalysisAsync(Analysis analysis, CancellationToken ct = default) =>
        WriteAsync((_, tx) => UpsertAsync(tx, "Analyses", SqliteMirrorRows.AnalysisColumns, SqliteMirrorRows.BindAnalysis, [analysis], ct), ct);

    public Task<Analysis?> GetAnalysisAsync(Guid sessionId, CancellationToken ct = default) =>
        ReadAsync(db => db.Analyses.AsNoTracking().FirstOrDefaultAsync(a => a.SessionId == sessionId, ct), null, ct);

    public Task<IReadOnlyDictionary<Guid, Analysis>> GetAnalysesForSessionsAsync(
        IReadOnlyCollection<Guid> sessionIds, CancellationToken ct = default) =>
        ReadAsync<IReadOnlyDictionary<Guid, Analysis>>(async db =>
        {
            var result = new Dictionary<Guid, Analysis>();
            // Batched like deletes to keep each IN list at most 500 ids. Ids with no analysis are
            // simply absent from the result.
            foreach (var batch in sessionIds.Chunk(AnalysisBatchSize))
                foreach (var a in await db.Analyses.AsNoTracking().Where(a => batch.Contains(a.SessionId)).ToListAsync(ct).ConfigureAwait(false))
                    result[a.SessionId] = a;
            return result;
        }, new Dictionary<Guid, Analysis>(), ct);

    public Task EnqueueAsync(SyncQueueEntry entry, CancellationToken ct = default)
    {
        // An unset CreatedAt is filled with the current UTC time from the injected clock, so the
        // queue has an order.
        if (entry.CreatedAt == default) entry.CreatedAt = _time.GetUtcNow();
        // Enqueuing is an upsert, so an entry whose id already exists replaces the stored one.
        return UpdateQueueEntryAsync(entry, ct);
    }

    public Task<IReadOnlyList<SyncQueueEntry>> GetQueueAsync(string? entityType = null,
        CancellationToken ct = default) =>
        ReadAsync<IReadOnlyList<SyncQueueEntry>>(async db => (await db.SyncQueue.AsNoTracking()
            .Where(e => entityType == null || e.EntityType == entityType).ToListAsync(ct).ConfigureAwait(false))
            .OrderBy(e => e.CreatedAt).ToList(), [], ct);

    public Task UpdateQueueEntryAsync(SyncQueueEntry entry, CancellationToken ct = default) =>
        WriteAsync((_, tx) => UpsertAsync(tx, "SyncQueue", SqliteMirrorRows.QueueColumns, SqliteMirrorRows.BindQueueEntry, [entry], ct), ct);

    public Task DeleteQueueEntryAsync(Guid entryId, CancellationToken ct = default) =>
        WriteAsync((db, _) => db.SyncQueue.Where(e => e.Id == entryId).ExecuteDeleteAsync(ct), ct);
}
