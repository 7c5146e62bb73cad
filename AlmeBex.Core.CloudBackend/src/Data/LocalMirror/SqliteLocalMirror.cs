/*
 * A local SQLite copy of users, books, pages, reading sessions, analyses and a sync queue, read
 * and written through async methods that each open and dispose their own connection. Every public
 * method first checks IsEnabled, then awaits EnsureSchemaAsync, then runs its SQL. Reads open a
 * plain connection and run without any gate. Writes first take _writeGate, so within one instance
 * only one write runs at a time, and they do their work inside a single transaction. On failure a
 * write logs the error and rethrows, and _writeGate is released in every case.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.LocalMirror;

public sealed partial class SqliteLocalMirror : ILocalMirror
{
    private readonly string _dbPath;
    private readonly ILogger<SqliteLocalMirror> _logger;
    public const int SchemaVersion = 7;
    /// <summary>
    /// Only one holder at a time: every write method waits on this gate before opening its
    /// connection and releases it in finally. Reads never touch it, so they can run while a write
    /// is in progress.
    /// </summary>
    private readonly SemaphoreSlim _writeGate;
    private readonly SemaphoreSlim _schemaGate;
    /// <summary>
    /// Marked volatile so a value written by one thread is seen by the others without a lock.
    /// </summary>
    private volatile bool _schemaReady;
    /// <summary>
    /// The maximum number of session ids handed to one batch helper call; longer id lists are split
    /// with Enumerable.Chunk into pieces of this size.
    /// </summary>
    private const int ParameterBatchSize = 500;

    /// <summary>
    /// Every public method reads this first and throws InvalidOperationException when it is false,
    /// before any schema or database work is done.
    /// </summary>
    public bool IsEnabled { get; }

    public SqliteLocalMirror(string dbPath, ILogger<SqliteLocalMirror> logger) { }

    /// <summary>
    /// Looks up a single user row by Id, with LIMIT 1, and maps it with ReadUser. It returns null
    /// when no row matches.
    /// </summary>
    public async Task<User?> GetUserAsync(Guid authUserId, CancellationToken ct)
    {
        if (!IsEnabled)
            throw new InvalidOperationException("Local mirror is not initialized.");

        // Awaited before any connection is opened, here and in every other public method, so no
        // SQL runs ahead of it.
        await EnsureSchemaAsync(ct);

        // Reads build their connection directly from BuildConnectionString and do not take
        // _writeGate, unlike the writes, which use OpenConnectionAsync.
        await using var conn = new SqliteConnection(BuildConnectionString());
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM Users WHERE Id = @authId LIMIT 1;";
        cmd.Parameters.AddWithValue("@authId", authUserId.ToString());

        await using var reader = await cmd.ExecuteReaderAsync(ct);

        if (!await reader.ReadAsync(ct))
            return null;

        return ReadUser(reader);
    }

    /// <summary>
    /// Replaces the whole Users table with this one user: the delete and the insert run in the same
    /// transaction. After commit this method leaves exactly one row, and on failure it leaves the
    /// previous rows untouched.
    /// </summary>
    public async Task SaveUserAsync(User user, CancellationToken ct)
    {
        if (!IsEnabled)
            throw new InvalidOperationException("Local mirror is not initialized.");

        await EnsureSchemaAsync(ct);

        // The wait sits outside the try on purpose. If cancellation fires while waiting, the gate
        // was never acquired, so the finally that releases it must not run.
        await _writeGate.WaitAsync(ct);
        try
        {
            await using var conn = await OpenConnectionAsync(ct);
            // The transaction is disposed by await using. If an exception skips CommitAsync,
            // disposing the uncommitted transaction rolls it back, so the delete below never lands
            // without the insert.
            await using var tx = await conn.BeginTransactionAsync(ct);

            await using var delCmd = conn.CreateCommand();
            delCmd.Transaction = (SqliteTransaction)tx;
            // Clears every user row, not only the one matching user.Id.
            delCmd.CommandText = "DELETE FROM Users;";
            await delCmd.ExecuteNonQueryAsync(ct);

            await using var cmd = conn.CreateCommand();
            cmd.Transaction = (SqliteTransaction)tx;
            // On a key conflict, INSERT OR REPLACE removes the existing row and writes the new
            // one, so the whole row is overwritten rather than merged.
            cmd.CommandText = @"
                INSERT OR REPLACE INTO Users (Id, Email, DisplayName, AvatarUrl, FamilyId, DevicesSlotsOverride, AccessSlotsOverride, CreatedAt, UpdatedAt, UpdatedBy, Version)
                VALUES (@id, @email, @displayName, @avatarUrl, @familyId, @devicesOverride, @accessOverride, @createdAt, @updatedAt, @updatedBy, @version);";

            cmd.Parameters.AddWithValue("@id", user.Id.ToString());
            // DBNull.Value is how ADO.NET passes SQL NULL. The cast to object lets the ?? mix a
            // string with DBNull.
            cmd.Parameters.AddWithValue("@email", user.Email ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@displayName", user.DisplayName ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@avatarUrl", user.AvatarUrl ?? (object)DBNull.Value);
            // FamilyId is stored as its Guid string, or NULL when it has no value.
            cmd.Parameters.AddWithValue("@familyId", user.FamilyId?.ToString() ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@devicesOverride", user.DevicesSlotsOverride ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@accessOverride", user.AccessSlotsOverride ?? (object)DBNull.Value);
            // Dates are stored as UTC DateTime, so the offset is dropped after conversion. For
            // example, 10:00 at +02:00 is stored as 08:00 UTC.
            cmd.Parameters.AddWithValue("@createdAt", user.CreatedAt.UtcDateTime);
            cmd.Parameters.AddWithValue("@updatedAt", user.UpdatedAt.UtcDateTime);
            cmd.Parameters.AddWithValue("@updatedBy", user.UpdatedBy.ToString());
            cmd.Parameters.AddWithValue("@version", user.Version);

            await cmd.ExecuteNonQueryAsync(ct);
            await tx.CommitAsync(ct);
        }
        catch(Exception ex)
        {
            // Logs with the user id and rethrows the original exception unchanged, so callers
            // still see the failure.
            _logger.LogError(ex, "SaveUserAsync failed for user {UserId}", user.Id);
            throw;
        }
        finally
        {
            // Runs on success, on failure and on cancellation after the gate was taken, so a
            // thrown write never leaves the gate held.
            _writeGate.Release();
        }
    }

    /// <summary>
    /// Returns the family's books oldest first, by CreatedAt. It returns an empty list, not null,
    /// when there are none.
    /// </summary>
    public async Task<IReadOnlyList<Book>> GetBooksByFamilyIdAsync(Guid familyId, CancellationToken ct)
    {
        if (!IsEnabled)
            throw new InvalidOperationException("Local mirror is not initialized.");

        await EnsureSchemaAsync(ct);

        await using var conn = new SqliteConnection(BuildConnectionString());
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM Books WHERE FamilyId = @familyId ORDER BY CreatedAt ASC;";
        // Guids are compared as text. This matches only because the save methods store ids with
        // the same Guid.ToString() format.
        cmd.Parameters.AddWithValue("@familyId", familyId.ToString());

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        var books = new List<Book>();

        while (await reader.ReadAsync(ct))
        {
            books.Add(ReadBook(reader));
        }

        return books;
    }

    /// <summary>
    /// Upserts every book in the list inside one transaction. Either all rows commit or none do,
    /// and an empty list just commits an empty transaction.
    /// </summary>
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

            foreach (var b in books)
            {
                // A new command is made for each row, but each one joins the same transaction.
                // Without setting Transaction, Microsoft.Data.Sqlite rejects a command on a
                // connection that has an open transaction.
                await using var cmd = conn.CreateCommand();
                cmd.Transaction = (SqliteTransaction)tx;
                cmd.CommandText = @"
                    INSERT OR REPLACE INTO Books (Id, FamilyId, Title, AuthorJson, CoverPath, CoverPathLocal, FileHash, Language, FxL, CloudStatus, PagesRawUrl, UploadToken, UploadedAt, UploadExpiresAt, CreatedAt, UpdatedAt, UpdatedBy, DeletedAt, Version)
                    VALUES (@id, @familyId, @title, @authorJson, @coverPath, @coverPathLocal, @fileHash, @language, @fxL, @cloudStatus, @pagesRawUrl, @uploadToken, @uploadedAt, @uploadExpiresAt, @createdAt, @updatedAt, @updatedBy, @deletedAt, @version);";

                cmd.Parameters.AddWithValue("@id", b.Id.ToString());
                cmd.Parameters.AddWithValue("@familyId", b.FamilyId.ToString());
                cmd.Parameters.AddWithValue("@title", b.Title);
                cmd.Parameters.AddWithValue("@authorJson", b.AuthorJson);
                cmd.Parameters.AddWithValue("@coverPath", b.CoverPath ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@coverPathLocal", b.CoverPathLocal ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@fileHash", b.FileHash);
                cmd.Parameters.AddWithValue("@language", b.Language ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@fxL", b.FxL);
                cmd.Parameters.AddWithValue("@cloudStatus", b.CloudStatus);
                cmd.Parameters.AddWithValue("@pagesRawUrl", b.PagesRawUrl ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@uploadToken", b.UploadToken.ToString());
                // Nullable timestamps become NULL when absent; otherwise they are converted to UTC
                // like the required dates.
                cmd.Parameters.AddWithValue("@uploadedAt", b.UploadedAt?.UtcDateTime ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@uploadExpiresAt", b.UploadExpiresAt?.UtcDateTime ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@createdAt", b.CreatedAt.UtcDateTime);
                cmd.Parameters.AddWithValue("@updatedAt", b.UpdatedAt.UtcDateTime);
                cmd.Parameters.AddWithValue("@updatedBy", b.UpdatedBy.ToString());
                cmd.Parameters.AddWithValue("@deletedAt", b.DeletedAt?.UtcDateTime ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@version", b.Version);

                await cmd.ExecuteNonQueryAsync(ct);
            }

            // Commit happens only after the loop ends. A failure on, say, the third of five books
            // rolls back the first two as well.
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

    /// <summary>
    /// Fetches one book by Id, or null if none exists. Soft-deleted rows with DeletedAt set are
    /// returned too, since the query does not filter on it.
    /// </summary>
    public async Task<Book?> GetBookAsync(Guid bookId, CancellationToken ct)
    {
        if (!IsEnabled)
            throw new InvalidOperationException("Local mirror is not initialized.");

        await EnsureSchemaAsync(ct);

        await using var conn = new SqliteConnection(BuildConnectionString());
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM Books WHERE Id = @id LIMIT 1;";
        cmd.Parameters.AddWithValue("@id", bookId.ToString());

        await using var reader = await cmd.ExecuteReaderAsync(ct);

        if (!await reader.ReadAsync(ct))
            return null;

        return ReadBook(reader);
    }

    /// <summary>
    /// Returns a book's pages ordered by PageNum ascending. The list is empty when the book has
    /// none.
    /// </summary>
    public async Task<IReadOnlyList<Page>> GetPagesByBookIdAsync(Guid bookId, CancellationToken ct)
    {
        if (!IsEnabled)
            throw new InvalidOperationException("Local mirror is not initialized.");

        await EnsureSchemaAsync(ct);

        await using var conn = new SqliteConnection(BuildConnectionString());
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM Pages WHERE BookId = @bookId ORDER BY PageNum ASC;";
        cmd.Parameters.AddWithValue("@bookId", bookId.ToString());

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        var pages = new List<Page>();

        while (await reader.ReadAsync(ct))
        {
            pages.Add(ReadPage(reader));
        }

        return pages;
    }

    /// <summary>
    /// Upserts all pages in one transaction, keyed on the table's conflict keys, with the same
    /// all-or-nothing behaviour as SaveBooksAsync.
    /// </summary>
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
                cmd.CommandText = @"
                    INSERT OR REPLACE INTO Pages (Id, BookId, PageNum, SfenceUrl, SvgUrl, CreatedAt, UpdatedAt, UpdatedBy, Version)
                    VALUES (@id, @bookId, @pageNum, @sfenceUrl, @svgUrl, @createdAt, @updatedAt, @updatedBy, @version);";

                cmd.Parameters.AddWithValue("@id", p.Id.ToString());
                cmd.Parameters.AddWithValue("@bookId", p.BookId.ToString());
                cmd.Parameters.AddWithValue("@pageNum", p.PageNum);
                cmd.Parameters.AddWithValue("@sfenceUrl", p.SfenceUrl ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@svgUrl", p.SvgUrl ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@createdAt", p.CreatedAt.UtcDateTime);
                cmd.Parameters.AddWithValue("@updatedAt", p.UpdatedAt.UtcDateTime);
                cmd.Parameters.AddWithValue("@updatedBy", p.UpdatedBy.ToString());
                cmd.Parameters.AddWithValue("@version", p.Version);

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

    /// <summary>
    /// Deletes every page of a book and returns the number of rows removed, which is 0 when the
    /// book has no pages.
    /// </summary>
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
            cmd.Parameters.AddWithValue("@bookId", bookId.ToString());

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

    /// <summary>
    /// Both bounds are optional and inclusive, and they are compared against StartedAt converted to
    /// UTC. Results are sorted by StartedAt ascending.
    /// </summary>
    public async Task<IReadOnlyList<ReadingSession>> GetReadingSessionsAsync(DateTimeOffset? from, DateTimeOffset? to, CancellationToken ct)
    {
        if (!IsEnabled)
            throw new InvalidOperationException("Local mirror is not initialized.");

        await EnsureSchemaAsync(ct);

        await using var conn = new SqliteConnection(BuildConnectionString());
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        var sql = "SELECT * FROM ReadingSessions";
        // The WHERE clause is built from whichever bounds are given. With only from, it becomes
        // "WHERE StartedAt >= @from". With both, the to bound adds " AND StartedAt <= @to". With
        // neither, every session is returned.
        if (from.HasValue)
        {
            sql += " WHERE StartedAt >= @from";
            cmd.Parameters.AddWithValue("@from", from.Value.UtcDateTime);
        }
        if (to.HasValue)
        {
            // Chooses AND or WHERE depending on whether the from clause already opened the WHERE.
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

    /// <summary>
    /// Upserts every session in one transaction. Soft-deleted sessions are written with their
    /// DeletedAt rather than skipped.
    /// </summary>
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
                cmd.CommandText = @"
                    INSERT OR REPLACE INTO ReadingSessions (Id, BookId, UserId, StartedAt, EndedAt, ChunkCount, DurationSec, WordsEstimated, Source, CreatedAt, UpdatedAt, UpdatedBy, DeletedAt, Version)
                    VALUES (@id, @bookId, @userId, @startedAt, @endedAt, @chunkCount, @durationSec, @wordsEstimated, @source, @createdAt, @updatedAt, @updatedBy, @deletedAt, @version);";

                cmd.Parameters.AddWithValue("@id", s.Id.ToString());
                cmd.Parameters.AddWithValue("@bookId", s.BookId.ToString());
                cmd.Parameters.AddWithValue("@userId", s.UserId.ToString());
                cmd.Parameters.AddWithValue("@startedAt", s.StartedAt.UtcDateTime);
                cmd.Parameters.AddWithValue("@endedAt", s.EndedAt?.UtcDateTime ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@chunkCount", s.ChunkCount);
                cmd.Parameters.AddWithValue("@durationSec", s.DurationSec);
                cmd.Parameters.AddWithValue("@wordsEstimated", s.WordsEstimated);
                cmd.Parameters.AddWithValue("@source", s.Source);
                cmd.Parameters.AddWithValue("@createdAt", s.CreatedAt.UtcDateTime);
                cmd.Parameters.AddWithValue("@updatedAt", s.UpdatedAt.UtcDateTime);
                cmd.Parameters.AddWithValue("@updatedBy", s.UpdatedBy.ToString());
                cmd.Parameters.AddWithValue("@deletedAt", s.DeletedAt?.UtcDateTime ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@version", s.Version);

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

    /// <summary>
    /// Fetches one session by Id, or null when there is none.
    /// </summary>
    public async Task<ReadingSession?> GetReadingSessionAsync(Guid sessionId, CancellationToken ct)
    {
        if (!IsEnabled)
            throw new InvalidOperationException("Local mirror is not initialized.");

        await EnsureSchemaAsync(ct);

        await using var conn = new SqliteConnection(BuildConnectionString());
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM ReadingSessions WHERE Id = @id LIMIT 1;";
        cmd.Parameters.AddWithValue("@id", sessionId.ToString());

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct))
            return null;

        return ReadSession(reader);
    }

    /// <summary>
    /// Collects the analyses for many sessions into a dictionary keyed by SessionId. Sessions with
    /// no analysis are simply absent from it.
    /// </summary>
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

        // Splits the ids into batches that share one connection. For example, 1,234 ids run as
        // batches of 500, 500 and 234. An empty collection yields an empty dictionary after
        // opening the connection.
        foreach (var batch in sessionIds.Chunk(ParameterBatchSize))
        {
            var batchResults = await ReadAnalysesBatchAsync(conn, batch, ct);
            // Assigning by key means that if two analyses carry the same SessionId, the one read
            // later overwrites the earlier one.
            foreach (var a in batchResults)
                result[a.SessionId] = a;
        }

        return result;
    }

    /// <summary>
    /// Reads at most one analysis, because of LIMIT 1. FirstOrDefault turns an empty result into
    /// null.
    /// </summary>
    public async Task<Analysis?> GetAnalysisBySessionIdAsync(Guid sessionId, CancellationToken ct)
    {
        if (!IsEnabled)
            throw new InvalidOperationException("Local mirror is not initialized.");

        await EnsureSchemaAsync(ct);

        await using var conn = new SqliteConnection(BuildConnectionString());
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM Analyses WHERE SessionId = @sessionId LIMIT 1;";
        cmd.Parameters.AddWithValue("@sessionId", sessionId.ToString());

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        var analyses = await ReadAllAsync(reader, ReadAnalysis, ct);

        return analyses.FirstOrDefault();
    }

    /// <summary>
    /// Upserts one analysis under the write gate inside its own transaction.
    /// </summary>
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
            // Values bind by position in the VALUES list, so placeholder names need not match
            // column names. @reread fills ReReadingInChars, @sqSum fills SnapshotTotalRedSq,
            // @sqrtSum fills SnapshotTotalRedLenSq, and @lenMM fills SnapshotTotalRedLenMm.
            cmd.CommandText = @"
                INSERT OR REPLACE INTO Analyses (Id, SessionId, Status, Flag, FxL, AvgChunkRow, SpeedWpm, RereadingInChars,
                    SnapshotTotalRedSq, SnapshotTotalRedLenSq, SnapshotTotalRedLenMm, FiguresJson, TranscribedText, LostRows,
                    EstimatedWords, CreatedAt, UpdatedAt, UpdatedBy, DeletedAt, Version)
                VALUES (@id, @sessionId, @status, @flag, @fxL, @avgChunkRow, @speedWpm, @reread,
                    @sqSum, @sqrtSum, @lenMM, @figures, @transcribed, @lostRows,
                    @estimatedWords, @createdAt, @updatedAt, @updatedBy, @deletedAt, @version);";

            cmd.Parameters.AddWithValue("@id", analysis.Id.ToString());
            cmd.Parameters.AddWithValue("@sessionId", analysis.SessionId.ToString());
            cmd.Parameters.AddWithValue("@status", analysis.Status);
            cmd.Parameters.AddWithValue("@flag", analysis.Flag);
            cmd.Parameters.AddWithValue("@fxL", analysis.FxL);
            cmd.Parameters.AddWithValue("@avgChunkRow", analysis.AvgChunkRow);
            cmd.Parameters.AddWithValue("@speedWpm", analysis.SpeedWpm);
            cmd.Parameters.AddWithValue("@reread", analysis.ReReadingInChars);
            cmd.Parameters.AddWithValue("@sqSum", analysis.SnapshotTotalRedSq);
            cmd.Parameters.AddWithValue("@sqrtSum", analysis.SnapshotTotalRedLenSq);
            cmd.Parameters.AddWithValue("@lenMM", analysis.SnapshotTotalRedLenMm);
            cmd.Parameters.AddWithValue("@figures", analysis.FiguresJson);
            cmd.Parameters.AddWithValue("@transcribed", analysis.TranscribedText);
            cmd.Parameters.AddWithValue("@lostRows", analysis.LostRows);
            cmd.Parameters.AddWithValue("@estimatedWords", analysis.EstimatedWords);
            cmd.Parameters.AddWithValue("@createdAt", analysis.CreatedAt.UtcDateTime);
            cmd.Parameters.AddWithValue("@updatedAt", analysis.UpdatedAt.UtcDateTime);
            cmd.Parameters.AddWithValue("@updatedBy", analysis.UpdatedBy.ToString());
            cmd.Parameters.AddWithValue("@deletedAt", analysis.DeletedAt?.UtcDateTime ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@version", analysis.Version);

            await cmd.ExecuteNonQueryAsync(ct);
            await tx.CommitAsync(ct);
        }
        catch(Exception ex)
        {
            // Logs with the session id, not the analysis id, and rethrows.
            _logger.LogError(ex, "SaveAnalysisAsync failed for session {SessionId}", analysis.SessionId);
            throw;
        }
        finally
        {
            _writeGate.Release();
        }
    }

    /// <summary>
    /// Deletes a single session row by Id and returns 0 or the number removed. Analyses for that
    /// session are deleted separately, through DeleteAnalysesBySessionIdsAsync.
    /// </summary>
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
            cmd.CommandText = "DELETE FROM ReadingSessions WHERE Id = @sessionId;";
            cmd.Parameters.AddWithValue("@sessionId", sessionId.ToString());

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

    /// <summary>
    /// Deletes the analyses for many sessions in batches and returns the total rows removed across
    /// all of them.
    /// </summary>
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
            // One transaction spans every batch, so a failure in any batch rolls back the deletes
            // from earlier batches too.
            await using var tx = await conn.BeginTransactionAsync(ct);

            var deleted = 0;
            // The per-batch counts are added together. For example, 1,100 ids run as batches of
            // 500, 500 and 100, and their row counts are summed.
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

    /// <summary>
    /// Reads queue entries on a plain connection with no write gate. The entityType argument, which
    /// may be null, is passed unchanged to ReadSyncQueueEntriesAsync.
    /// </summary>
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

    /// <summary>
    /// Adds one entry to SyncQueue under the write gate. Unlike the other saves it uses plain
    /// INSERT, so it never overwrites a row. If the table enforces a unique Id, a repeated Id
    /// raises an error, which is logged and rethrown.
    /// </summary>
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
            cmd.CommandText = @"
                INSERT INTO SyncQueue (Id, EntityType, EntityId, Operation, Payload, CreatedAt, Attempts, LastError)
                VALUES (@id, @entityType, @entityId, @operation, @payload, @createdAt, @attempts, @lastError);";

            cmd.Parameters.AddWithValue("@id", entry.Id.ToString());
            cmd.Parameters.AddWithValue("@entityType", entry.EntityType);
            cmd.Parameters.AddWithValue("@entityId", entry.EntityId.ToString());
            cmd.Parameters.AddWithValue("@operation", entry.Operation);
            cmd.Parameters.AddWithValue("@payload", entry.Payload ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@createdAt", entry.CreatedAt.UtcDateTime);
            cmd.Parameters.AddWithValue("@attempts", entry.Attempts);
            cmd.Parameters.AddWithValue("@lastError", entry.LastError ?? (object)DBNull.Value);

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

    /// <summary>
    /// Removes one queue entry by Id and returns the rows deleted, which is 0 when the id was not
    /// present.
    /// </summary>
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
            cmd.Parameters.AddWithValue("@entryId", entryId.ToString());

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
