using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.LocalMirror;

public sealed partial class SqliteLocalMirror : ILocalMirror
{
    private readonly string _dbPath;
    private readonly ILogger<SqliteLocalMirror> _logger;
    /// <summary>
    /// This is a public const, so assemblies that reference it compile the value in. A change here
    /// reaches them only after they are rebuilt.
    /// </summary>
    public const int SchemaVersion = 7;
    /// <summary>
    /// Serializes writes. Every save and delete in this file holds it for its whole transaction.
    /// Reads never take it.
    /// </summary>
    private readonly SemaphoreSlim _writeGate;
    private readonly SemaphoreSlim _schemaGate;
    /// <summary>
    /// Volatile, so any thread that reads the flag sees the latest value written by another thread
    /// without taking a lock.
    /// </summary>
    private volatile bool _schemaReady;
    /// <summary>
    /// The most ids sent per statement by the batch helpers. Longer lists are cut into pieces of
    /// this size.
    /// </summary>
    private const int ParameterBatchSize = 500;

    /// <summary>
    /// When false, every public method below throws InvalidOperationException before touching the
    /// database.
    /// </summary>
    public bool IsEnabled { get; }

    public SqliteLocalMirror(string dbPath, ILogger<SqliteLocalMirror> logger)
    {
        _dbPath = dbPath;
        _logger = logger;
        _writeGate = new SemaphoreSlim(1, 1);
        _schemaGate = new SemaphoreSlim(1, 1);
        IsEnabled = true;
    }

    public async Task<User?> GetUserAsync(Guid authUserId, CancellationToken ct)
    {
        if (!IsEnabled)
            throw new InvalidOperationException("Local mirror is not initialized.");

        await EnsureSchemaAsync(ct);

        // Reads open their own connection and don't wait for _writeGate, so they can run during a
        // write. They see only what has been committed.
        await using var conn = new SqliteConnection(BuildConnectionString());
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT {SqliteMirrorRows.UserColumns} FROM Users WHERE AuthUserId = @authId LIMIT 1;";
        // Ids are stored in the form SqliteValues binds (upper-case text). Lookups must pass the
        // same form, because a text comparison won't match another casing or format.
        cmd.Parameters.Bind("@authId", authUserId);

        await using var reader = await cmd.ExecuteReaderAsync(ct);

        // A missing row yields null rather than an exception.
        if (!await reader.ReadAsync(ct))
            return null;

        return ReadUser(reader);
    }

    public async Task SaveUserAsync(User user, CancellationToken ct)
    {
        if (!IsEnabled)
            throw new InvalidOperationException("Local mirror is not initialized.");

        await EnsureSchemaAsync(ct);

        // WaitAsync sits before the try on purpose. If ct cancels the wait, the gate was never
        // taken, so the finally must not run Release. Moving this line inside the try would free a
        // slot this call never held.
        await _writeGate.WaitAsync(ct);
        try
        {
            await using var conn = await OpenConnectionAsync(ct);
            // Disposing the transaction without CommitAsync rolls it back. An exception anywhere
            // below therefore leaves the table as it was.
            await using var tx = await conn.BeginTransactionAsync(ct);

            await using var delCmd = conn.CreateCommand();
            delCmd.Transaction = (SqliteTransaction)tx;
            // Clearing the table first leaves at most one user row, the one being saved. Both
            // statements share the transaction. If the insert fails, the transaction is disposed
            // without a commit, which rolls back the delete and keeps the previous user.
            delCmd.CommandText = "DELETE FROM Users;";
            await delCmd.ExecuteNonQueryAsync(ct);

            await using var cmd = conn.CreateCommand();
            cmd.Transaction = (SqliteTransaction)tx;
            SqliteMirrorRows.BindUser(cmd, user);
            cmd.CommandText = $"INSERT OR REPLACE INTO Users ({SqliteMirrorRows.UserColumns}) VALUES ({ValuesList(cmd)});";

            await cmd.ExecuteNonQueryAsync(ct);
            await tx.CommitAsync(ct);
        }
        catch(Exception ex)
        {
            // Logged and then rethrown, so the caller still sees the failure. The finally below
            // releases the gate either way.
            _logger.LogError(ex, "SaveUserAsync failed for user {UserId}", user.Id);
            throw;
        }
        finally
        {
            // Released on every path, including a failed commit, so one failed write doesn't block
            // all later writes.
            _writeGate.Release();
        }
    }

    public async Task<IReadOnlyList<Book>> GetBooksByFamilyIdAsync(Guid familyId, CancellationToken ct)
    {
        if (!IsEnabled)
            throw new InvalidOperationException("Local mirror is not initialized.");

        await EnsureSchemaAsync(ct);

        await using var conn = new SqliteConnection(BuildConnectionString());
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        // There is no DeletedAt filter, so books with DeletedAt set come back too. They are
        // ordered oldest AddedAt first.
        cmd.CommandText = $"SELECT {SqliteMirrorRows.BookColumns} FROM Books WHERE FamilyId = @familyId ORDER BY AddedAt ASC;";
        cmd.Parameters.Bind("@familyId", familyId);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        var books = new List<Book>();

        while (await reader.ReadAsync(ct))
        {
            books.Add(ReadBook(reader));
        }

        return books;
    }

    public async Task SaveBooksAsync(IReadOnlyList<Book> books, CancellationToken ct)
    {
        if (!IsEnabled)
            throw new InvalidOperationException("Local mirror is not initialized.");

        await EnsureSchemaAsync(ct);

        await _writeGate.WaitAsync(ct);
        try
        {
            await using var conn = await OpenConnectionAsync(ct);
            await using var tx = await conn.BeginTransactionAsync(ct);

            // An empty list still opens and commits a transaction, which changes nothing.
            foreach (var b in books)
            {
                await using var cmd = conn.CreateCommand();
                cmd.Transaction = (SqliteTransaction)tx;
                // INSERT OR REPLACE overwrites any stored row that conflicts on a key, with no
                // check of Version or UpdatedAt. The last save wins even if it carries older data.
                // If one call lists the same book twice, the later copy is what stays.
                SqliteMirrorRows.BindBook(cmd, b);
                cmd.CommandText = $"INSERT OR REPLACE INTO Books ({SqliteMirrorRows.BookColumns}) VALUES ({ValuesList(cmd)});";

                await cmd.ExecuteNonQueryAsync(ct);
            }

            await tx.CommitAsync(ct);
        }
        catch(Exception ex)
        {
            _logger.LogError(ex, "SaveBooksAsync failed.");
            throw;
        }
        finally
        {
            _writeGate.Release();
        }
    }

    public async Task<Book?> GetBookAsync(Guid bookId, CancellationToken ct)
    {
        if (!IsEnabled)
            throw new InvalidOperationException("Local mirror is not initialized.");

        await EnsureSchemaAsync(ct);

        await using var conn = new SqliteConnection(BuildConnectionString());
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT {SqliteMirrorRows.BookColumns} FROM Books WHERE Id = @id LIMIT 1;";
        cmd.Parameters.Bind("@id", bookId);

        await using var reader = await cmd.ExecuteReaderAsync(ct);

        if (!await reader.ReadAsync(ct))
            return null;

        return ReadBook(reader);
    }

    public async Task<IReadOnlyList<Page>> GetPagesByBookIdAsync(Guid bookId, CancellationToken ct)
    {
        if (!IsEnabled)
            throw new InvalidOperationException("Local mirror is not initialized.");

        await EnsureSchemaAsync(ct);

        await using var conn = new SqliteConnection(BuildConnectionString());
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        // Ordered by PageNumber so callers get pages in book order. A book with no stored pages
        // gives an empty list.
        cmd.CommandText = $"SELECT {SqliteMirrorRows.PageColumns} FROM Pages WHERE BookId = @bookId ORDER BY PageNumber ASC;";
        cmd.Parameters.Bind("@bookId", bookId);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        var pages = new List<Page>();

        while (await reader.ReadAsync(ct))
        {
            pages.Add(ReadPage(reader));
        }

        return pages;
    }

    public async Task SavePagesAsync(IReadOnlyList<Page> pages, CancellationToken ct)
    {
        if (!IsEnabled)
            throw new InvalidOperationException("Local mirror is not initialized.");

        await EnsureSchemaAsync(ct);

        await _writeGate.WaitAsync(ct);
        try
        {
            await using var conn = await OpenConnectionAsync(ct);
            await using var tx = await conn.BeginTransactionAsync(ct);

            foreach (var p in pages)
            {
                await using var cmd = conn.CreateCommand();
                cmd.Transaction = (SqliteTransaction)tx;
                SqliteMirrorRows.BindPage(cmd, p);
                cmd.CommandText = $"INSERT OR REPLACE INTO Pages ({SqliteMirrorRows.PageColumns}) VALUES ({ValuesList(cmd)});";

                await cmd.ExecuteNonQueryAsync(ct);
            }

            await tx.CommitAsync(ct);
        }
        catch(Exception ex)
        {
            _logger.LogError(ex, "SavePagesAsync failed.");
            throw;
        }
        finally
        {
            _writeGate.Release();
        }
    }

    public async Task<int> DeletePagesByBookIdAsync(Guid bookId, CancellationToken ct)
    {
        if (!IsEnabled)
            throw new InvalidOperationException("Local mirror is not initialized.");

        await EnsureSchemaAsync(ct);

        await _writeGate.WaitAsync(ct);
        try
        {
            await using var conn = await OpenConnectionAsync(ct);
            await using var tx = await conn.BeginTransactionAsync(ct);

            await using var cmd = conn.CreateCommand();
            cmd.Transaction = (SqliteTransaction)tx;
            cmd.CommandText = "DELETE FROM Pages WHERE BookId = @bookId;";
            cmd.Parameters.Bind("@bookId", bookId);

            // Count of page rows removed. It is 0 when the book has none, which is not treated as
            // an error.
            var deleted = await cmd.ExecuteNonQueryAsync(ct);
            await tx.CommitAsync(ct);

            return deleted;
        }
        catch(Exception ex)
        {
            _logger.LogError(ex, "DeletePagesByBookIdAsync failed.");
            throw;
        }
        finally
        {
            _writeGate.Release();
        }
    }

    public async Task<IReadOnlyList<ReadingSession>> GetReadingSessionsAsync(DateTimeOffset? from, DateTimeOffset? to, CancellationToken ct)
    {
        if (!IsEnabled)
            throw new InvalidOperationException("Local mirror is not initialized.");

        await EnsureSchemaAsync(ct);

        await using var conn = new SqliteConnection(BuildConnectionString());
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        // Only fixed SQL text is appended here; the bounds travel as parameters. Both bounds are
        // inclusive, and with both null every session is returned. Rows with DeletedAt set are not
        // filtered out. From alone gives "WHERE StartedAt >= @from", to alone gives "WHERE
        // StartedAt <= @to", and both are joined with AND.
        var sql = $"SELECT {SqliteMirrorRows.SessionColumns} FROM ReadingSessions";
        if (from.HasValue)
        {
            sql += " WHERE StartedAt >= @from";
            // The bound is converted to UTC, as StartedAt is on save. Both sides of the comparison
            // then use the same clock whatever offset the caller passed.
            cmd.Parameters.AddWithValue("@from", from.Value.UtcDateTime);
        }
        if (to.HasValue)
        {
            sql += from.HasValue ? " AND StartedAt <= @to" : " WHERE StartedAt <= @to";
            cmd.Parameters.AddWithValue("@to", to.Value.UtcDateTime);
        }
        sql += " ORDER BY StartedAt ASC;";
        cmd.CommandText = sql;

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        var sessions = new List<ReadingSession>();

        while (await reader.ReadAsync(ct))
        {
            sessions.Add(ReadSession(reader));
        }

        return sessions;
    }

    public async Task SaveReadingSessionsAsync(IReadOnlyList<ReadingSession> sessions, CancellationToken ct)
    {
        if (!IsEnabled)
            throw new InvalidOperationException("Local mirror is not initialized.");

        await EnsureSchemaAsync(ct);

        await _writeGate.WaitAsync(ct);
        try
        {
            await using var conn = await OpenConnectionAsync(ct);
            await using var tx = await conn.BeginTransactionAsync(ct);

            foreach (var s in sessions)
            {
                await using var cmd = conn.CreateCommand();
                cmd.Transaction = (SqliteTransaction)tx;
                SqliteMirrorRows.BindSession(cmd, s);
                cmd.CommandText = $"INSERT OR REPLACE INTO ReadingSessions ({SqliteMirrorRows.SessionColumns}) VALUES ({ValuesList(cmd)});";

                await cmd.ExecuteNonQueryAsync(ct);
            }

            await tx.CommitAsync(ct);
        }
        catch(Exception ex)
        {
            _logger.LogError(ex, "SaveReadingSessionsAsync failed.");
            throw;
        }
        finally
        {
            _writeGate.Release();
        }
    }

    public async Task<ReadingSession?> GetReadingSessionAsync(Guid sessionId, CancellationToken ct)
    {
        if (!IsEnabled)
            throw new InvalidOperationException("Local mirror is not initialized.");

        await EnsureSchemaAsync(ct);

        await using var conn = new SqliteConnection(BuildConnectionString());
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT {SqliteMirrorRows.SessionColumns} FROM ReadingSessions WHERE Id = @id LIMIT 1;";
        cmd.Parameters.Bind("@id", sessionId);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct))
            return null;

        return ReadSession(reader);
    }

    public async Task<IReadOnlyDictionary<Guid, Analysis>> GetAnalysesBySessionIdsAsync(
        IReadOnlyCollection<Guid> sessionIds,
        CancellationToken ct)
    {
        if (!IsEnabled)
            throw new InvalidOperationException("Local mirror is not initialized.");

        await EnsureSchemaAsync(ct);

        var result = new Dictionary<Guid, Analysis>();

        await using var conn = new SqliteConnection(BuildConnectionString());
        await conn.OpenAsync(ct);

        // Ids go out in groups of at most ParameterBatchSize, so 1,200 ids go as 500, 500 and 200.
        // An empty collection issues no query and returns an empty dictionary. Results are keyed
        // by SessionId, so if two rows share a session, the one read last wins.
        foreach (var batch in sessionIds.Chunk(ParameterBatchSize))
        {
            var batchResults = await ReadAnalysesBatchAsync(conn, batch, ct);
            foreach (var a in batchResults)
                result[a.SessionId] = a;
        }

        return result;
    }

    public async Task<Analysis?> GetAnalysisBySessionIdAsync(Guid sessionId, CancellationToken ct)
    {
        if (!IsEnabled)
            throw new InvalidOperationException("Local mirror is not initialized.");

        await EnsureSchemaAsync(ct);

        await using var conn = new SqliteConnection(BuildConnectionString());
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT {SqliteMirrorRows.AnalysisColumns} FROM Analyses WHERE SessionId = @sessionId LIMIT 1;";
        cmd.Parameters.Bind("@sessionId", sessionId);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        var analyses = await ReadAllAsync(reader, ReadAnalysis, ct);

        // Null when the session has no stored analysis.
        return analyses.FirstOrDefault();
    }

    public async Task SaveAnalysisAsync(Analysis analysis, CancellationToken ct)
    {
        if (!IsEnabled)
            throw new InvalidOperationException("Local mirror is not initialized.");

        await EnsureSchemaAsync(ct);

        await _writeGate.WaitAsync(ct);
        try
        {
            await using var conn = await OpenConnectionAsync(ct);
            await using var tx = await conn.BeginTransactionAsync(ct);

            await using var cmd = conn.CreateCommand();
            cmd.Transaction = (SqliteTransaction)tx;
            SqliteMirrorRows.BindAnalysis(cmd, analysis);
            cmd.CommandText = $"INSERT OR REPLACE INTO Analyses ({SqliteMirrorRows.AnalysisColumns}) VALUES ({ValuesList(cmd)});";

            await cmd.ExecuteNonQueryAsync(ct);
            await tx.CommitAsync(ct);
        }
        catch(Exception ex)
        {
            _logger.LogError(ex, "SaveAnalysisAsync failed for session {SessionId}", analysis.SessionId);
            throw;
        }
        finally
        {
            _writeGate.Release();
        }
    }

    public async Task<int> DeleteReadingSessionAsync(Guid sessionId, CancellationToken ct)
    {
        if (!IsEnabled)
            throw new InvalidOperationException("Local mirror is not initialized.");

        await EnsureSchemaAsync(ct);

        await _writeGate.WaitAsync(ct);
        try
        {
            await using var conn = await OpenConnectionAsync(ct);
            await using var tx = await conn.BeginTransactionAsync(ct);

            await using var cmd = conn.CreateCommand();
            cmd.Transaction = (SqliteTransaction)tx;
            // This statement touches ReadingSessions only. Analyses for the session are removed
            // through DeleteAnalysesBySessionIdsAsync.
            cmd.CommandText = "DELETE FROM ReadingSessions WHERE Id = @sessionId;";
            cmd.Parameters.Bind("@sessionId", sessionId);

            var deleted = await cmd.ExecuteNonQueryAsync(ct);
            await tx.CommitAsync(ct);

            return deleted;
        }
        catch(Exception ex)
        {
            _logger.LogError(ex, "DeleteReadingSessionAsync failed.");
            throw;
        }
        finally
        {
            _writeGate.Release();
        }
    }

    public async Task<int> DeleteAnalysesBySessionIdsAsync(
        IReadOnlyCollection<Guid> sessionIds,
        CancellationToken ct)
    {
        if (!IsEnabled)
            throw new InvalidOperationException("Local mirror is not initialized.");

        await EnsureSchemaAsync(ct);

        await _writeGate.WaitAsync(ct);
        try
        {
            await using var conn = await OpenConnectionAsync(ct);
            await using var tx = await conn.BeginTransactionAsync(ct);

            var deleted = 0;
            // All batches run in one transaction, so a failure in any batch leaves every analysis
            // in place. The return value is the sum over batches. For example, 1,200 ids run as
            // 500, 500 and 200 and could return 3 + 0 + 1 = 4.
            foreach (var batch in sessionIds.Chunk(ParameterBatchSize))
                deleted += await DeleteAnalysesBatchAsync(conn, tx, batch, ct);

            await tx.CommitAsync(ct);
            return deleted;
        }
        catch(Exception ex)
        {
            _logger.LogError(ex, "DeleteAnalysesBySessionIdsAsync failed.");
            throw;
        }
        finally
        {
            _writeGate.Release();
        }
    }

    public async Task<IReadOnlyList<SyncQueueEntry>> GetPendingSyncQueueAsync(
        string? entityType,
        CancellationToken ct)
    {
        if (!IsEnabled)
            throw new InvalidOperationException("Local mirror is not initialized.");

        await EnsureSchemaAsync(ct);

        await using var conn = new SqliteConnection(BuildConnectionString());
        await conn.OpenAsync(ct);

        return await ReadSyncQueueEntriesAsync(conn, entityType, ct);
    }

    public async Task SaveSyncQueueEntryAsync(SyncQueueEntry entry, CancellationToken ct)
    {
        if (!IsEnabled)
            throw new InvalidOperationException("Local mirror is not initialized.");

        await EnsureSchemaAsync(ct);

        await _writeGate.WaitAsync(ct);
        try
        {
            await using var conn = await OpenConnectionAsync(ct);
            await using var tx = await conn.BeginTransactionAsync(ct);

            await using var cmd = conn.CreateCommand();
            cmd.Transaction = (SqliteTransaction)tx;
            // Plain INSERT, unlike the other saves, so an existing queue row is never overwritten
            // here. Entries are only added.
            SqliteMirrorRows.BindQueueEntry(cmd, entry);
            cmd.CommandText = $"INSERT INTO SyncQueue ({SqliteMirrorRows.QueueColumns}) VALUES ({ValuesList(cmd)});";

            await cmd.ExecuteNonQueryAsync(ct);
            await tx.CommitAsync(ct);
        }
        catch(Exception ex)
        {
            _logger.LogError(ex, "SaveSyncQueueEntryAsync failed.");
            throw;
        }
        finally
        {
            _writeGate.Release();
        }
    }

    public async Task<int> DeleteSyncQueueEntryAsync(Guid entryId, CancellationToken ct)
    {
        if (!IsEnabled)
            throw new InvalidOperationException("Local mirror is not initialized.");

        await EnsureSchemaAsync(ct);

        await _writeGate.WaitAsync(ct);
        try
        {
            await using var conn = await OpenConnectionAsync(ct);
            await using var tx = await conn.BeginTransactionAsync(ct);

            await using var cmd = conn.CreateCommand();
            cmd.Transaction = (SqliteTransaction)tx;
            cmd.CommandText = "DELETE FROM SyncQueue WHERE Id = @entryId;";
            cmd.Parameters.Bind("@entryId", entryId);

            var deleted = await cmd.ExecuteNonQueryAsync(ct);
            await tx.CommitAsync(ct);

            return deleted;
        }
        catch(Exception ex)
        {
            _logger.LogError(ex, "DeleteSyncQueueEntryAsync failed.");
            throw;
        }
        finally
        {
            _writeGate.Release();
        }
    }
}
