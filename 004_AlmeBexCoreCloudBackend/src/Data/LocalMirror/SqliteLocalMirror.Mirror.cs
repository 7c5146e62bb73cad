using System.Data.Common;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.LocalMirror;

/// <summary>
/// The schema, connections and row readers of <see cref="SqliteLocalMirror"/>, and the
/// <see cref="ILocalMirror"/> members, which hand on to the store's own methods.
/// </summary>
public sealed partial class SqliteLocalMirror
{
    /// <summary>Each table with its column list; the first column is the key.</summary>
    private static readonly (string Table, string Columns)[] Tables =
    [
        ("Users", SqliteMirrorRows.UserColumns),
        ("Books", SqliteMirrorRows.BookColumns),
        ("Pages", SqliteMirrorRows.PageColumns),
        ("ReadingSessions", SqliteMirrorRows.SessionColumns),
        ("Analyses", SqliteMirrorRows.AnalysisColumns),
        ("SyncQueue", SqliteMirrorRows.QueueColumns),
    ];

    private string BuildConnectionString() =>
        new SqliteConnectionStringBuilder { DataSource = _dbPath }.ToString();

    private async Task<SqliteConnection> OpenConnectionAsync(CancellationToken ct)
    {
        var conn = new SqliteConnection(BuildConnectionString());
        await conn.OpenAsync(ct);
        return conn;
    }

    /// <summary>
    /// Creates the tables on first use. A file of another schema version is rebuilt empty, since
    /// the mirror is only a cache.
    /// </summary>
    private async Task EnsureSchemaAsync(CancellationToken ct)
    {
        if (_schemaReady) return;
        await _schemaGate.WaitAsync(ct);
        try
        {
            if (_schemaReady) return;
            await using var conn = await OpenConnectionAsync(ct);
            await using var versionCmd = conn.CreateCommand();
            versionCmd.CommandText = "PRAGMA user_version;";
            var version = (long)(await versionCmd.ExecuteScalarAsync(ct))!;

            await using var tx = await conn.BeginTransactionAsync(ct);
            foreach (var (table, columns) in Tables)
            {
                await using var cmd = conn.CreateCommand();
                cmd.Transaction = (SqliteTransaction)tx;
                var keyed = string.Join(", ", columns.Split(", ").Select((c, n) => n == 0 ? c + " PRIMARY KEY" : c));
                cmd.CommandText = version == SchemaVersion
                    ? $"CREATE TABLE IF NOT EXISTS {table} ({keyed});"
                    : $"DROP TABLE IF EXISTS {table}; CREATE TABLE {table} ({keyed});";
                await cmd.ExecuteNonQueryAsync(ct);
            }
            await using (var setCmd = conn.CreateCommand())
            {
                setCmd.Transaction = (SqliteTransaction)tx;
                setCmd.CommandText = $"PRAGMA user_version = {SchemaVersion};";
                await setCmd.ExecuteNonQueryAsync(ct);
            }
            await tx.CommitAsync(ct);
            _schemaReady = true;
        }
        finally
        {
            _schemaGate.Release();
        }
    }

    /// <summary>The VALUES list for the parameters bound so far, in bind order (the column order).</summary>
    private static string ValuesList(SqliteCommand cmd) =>
        string.Join(", ", cmd.Parameters.Cast<SqliteParameter>().Select(p => p.ParameterName));

    /// <summary>Binds one parameter per id and returns their names for an IN list.</summary>
    private static string BindIds(SqliteCommand cmd, IReadOnlyList<Guid> ids)
    {
        var names = new string[ids.Count];
        for (var n = 0; n < ids.Count; n++)
        {
            names[n] = "@id" + n;
            cmd.Parameters.Bind(names[n], ids[n]);
        }
        return string.Join(", ", names);
    }

    private static async Task<List<T>> ReadAllAsync<T>(SqliteDataReader reader, Func<SqliteDataReader, T> read, CancellationToken ct)
    {
        var rows = new List<T>();
        while (await reader.ReadAsync(ct))
            rows.Add(read(reader));
        return rows;
    }

    private static async Task<List<Analysis>> ReadAnalysesBatchAsync(SqliteConnection conn, Guid[] batch, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT {SqliteMirrorRows.AnalysisColumns} FROM Analyses WHERE SessionId IN ({BindIds(cmd, batch)});";
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        return await ReadAllAsync(reader, ReadAnalysis, ct);
    }

    private static async Task<int> DeleteAnalysesBatchAsync(SqliteConnection conn, DbTransaction tx, Guid[] batch, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.Transaction = (SqliteTransaction)tx;
        cmd.CommandText = $"DELETE FROM Analyses WHERE SessionId IN ({BindIds(cmd, batch)});";
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>The queue, oldest entry first; a null entity type gives the whole queue.</summary>
    private static async Task<IReadOnlyList<SyncQueueEntry>> ReadSyncQueueEntriesAsync(SqliteConnection conn, string? entityType, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT {SqliteMirrorRows.QueueColumns} FROM SyncQueue";
        if (entityType is not null)
        {
            cmd.CommandText += " WHERE EntityType = @et";
            cmd.Parameters.Bind("@et", entityType);
        }
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        var entries = await ReadAllAsync(reader, ReadQueueEntry, ct);
        return entries.OrderBy(e => e.CreatedAt).ToList();
    }

    /// <summary>
    /// Deletes the rows of <paramref name="table"/> whose <paramref name="scopeColumn"/> is
    /// <paramref name="scopeId"/> and whose Id is not in <paramref name="keep"/>.
    /// </summary>
    private async Task DeleteAbsentAsync(string table, string scopeColumn, Guid scopeId, IEnumerable<Guid> keep, CancellationToken ct)
    {
        if (!IsEnabled)
            throw new InvalidOperationException("Local mirror is not initialized.");

        await EnsureSchemaAsync(ct);

        await _writeGate.WaitAsync(ct);
        try
        {
            await using var conn = await OpenConnectionAsync(ct);
            await using var tx = await conn.BeginTransactionAsync(ct);

            var keepIds = keep.ToHashSet();
            var absent = new List<Guid>();
            await using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = (SqliteTransaction)tx;
                cmd.CommandText = $"SELECT Id FROM {table} WHERE {scopeColumn} = @scope;";
                cmd.Parameters.Bind("@scope", scopeId);
                await using var reader = await cmd.ExecuteReaderAsync(ct);
                while (await reader.ReadAsync(ct))
                {
                    var id = reader.GetGuid(0);
                    if (!keepIds.Contains(id)) absent.Add(id);
                }
            }
            foreach (var batch in absent.Chunk(ParameterBatchSize))
            {
                await using var cmd = conn.CreateCommand();
                cmd.Transaction = (SqliteTransaction)tx;
                cmd.CommandText = $"DELETE FROM {table} WHERE Id IN ({BindIds(cmd, batch)});";
                await cmd.ExecuteNonQueryAsync(ct);
            }

            await tx.CommitAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "DeleteAbsentAsync failed for {Table}.", table);
            throw;
        }
        finally
        {
            _writeGate.Release();
        }
    }

    /// <summary>Runs one write statement under the write gate; returns the rows it touched.</summary>
    private async Task<int> ExecuteWriteAsync(string sql, Action<SqliteCommand> bind, CancellationToken ct)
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
            bind(cmd);
            cmd.CommandText = sql;
            var count = await cmd.ExecuteNonQueryAsync(ct);

            await tx.CommitAsync(ct);
            return count;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Write failed: {Sql}", sql);
            throw;
        }
        finally
        {
            _writeGate.Release();
        }
    }

    // ---- Row readers: ordinals follow the SqliteMirrorRows column lists.

    private static string? Text(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);
    private static Guid? OptGuid(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetGuid(i);
    private static int? OptInt(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetInt32(i);
    private static double? OptDouble(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetDouble(i);
    private static DateTimeOffset? OptTime(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetDateTimeOffset(i);
    private static T ParseEnum<T>(SqliteDataReader r, int i) where T : struct, Enum => Enum.Parse<T>(r.GetString(i));

    private static string[] TextArray(SqliteDataReader r, int i) =>
        Text(r, i) is { } json
            ? System.Text.Json.JsonSerializer.Deserialize(json, MirrorJsonContext.Default.StringArray) ?? []
            : [];

    private static User ReadUser(SqliteDataReader r)
    {
        var id = r.GetGuid(0);
        var familyId = r.GetGuid(1);
        var authUserId = r.GetGuid(2);
        var displayName = Text(r, 3);
        var username = r.GetString(4);
        var role = ParseEnum<UserRole>(r, 5);
        return new User(id, username, displayName, familyId, role, r.GetDateTimeOffset(8))
        {
            AuthUserId = authUserId,
            BirthDate = r.IsDBNull(6) ? null : r.GetDateTime(6),
            AvatarUrl = Text(r, 7),
            UpdatedAt = r.GetDateTimeOffset(9),
            RemovedAt = OptTime(r, 10),
            PurgeAfter = OptTime(r, 11),
        };
    }

    private static Book ReadBook(SqliteDataReader r)
    {
        var i = 0;
        return new Book
        {
            Id = r.GetGuid(i++),
            FamilyId = r.GetGuid(i++),
            Title = Text(r, i++) ?? "",
            Author = Text(r, i++) ?? "",
            SubjectHeadingsBisac = TextArray(r, i++),
            SubjectTags = TextArray(r, i++),
            Summary = Text(r, i++) ?? "",
            Isbn = Text(r, i++) ?? "",
            Eisbn = Text(r, i++) ?? "",
            Publisher = Text(r, i++) ?? "",
            PublisherLocation = Text(r, i++) ?? "",
            PublicationDate = Text(r, i++) ?? "",
            Edition = Text(r, i++) ?? "",
            TitleTranslated = Text(r, i++) ?? "",
            AuthorTranslated = Text(r, i++) ?? "",
            SummaryTranslated = Text(r, i++) ?? "",
            PublisherTranslated = Text(r, i++) ?? "",
            PublisherLocationTranslated = Text(r, i++) ?? "",
            EditionTranslated = Text(r, i++) ?? "",
            Language = Text(r, i++) ?? "",
            PageCount = r.GetInt32(i++),
            ReadingGrade = OptInt(r, i++),
            HskBand = Text(r, i++),
            Complexity = Text(r, i++),
            Status = ParseEnum<BookStatus>(r, i++),
            Visibility = ParseEnum<BookVisibility>(r, i++),
            Source = ParseEnum<BookSource>(r, i++),
            SourceFilename = Text(r, i++),
            AddedBy = r.GetGuid(i++),
            AddedAt = r.GetDateTimeOffset(i++),
            PublishedAt = OptTime(r, i++),
            CoverBlobPath = Text(r, i++),
            CoverIsDefault = r.GetBoolean(i++),
            ContentHash = Text(r, i++),
            CoverPHash = Text(r, i++),
            MetadataSource = Text(r, i++) ?? "",
            MetadataConfidence = OptDouble(r, i++),
            NeedsReview = r.GetBoolean(i++),
            UpdatedAt = r.GetDateTimeOffset(i++),
            Version = r.GetInt32(i++),
            DeletedAt = OptTime(r, i++),
            ContentType = ParseEnum<BookContentType>(r, i++),
            ExampleSourceId = OptGuid(r, i++),
            SharedSourceBookId = OptGuid(r, i++),
            SharedByUserId = OptGuid(r, i++),
            SharedByName = Text(r, i++),
            SharedForReaderId = OptGuid(r, i++),
        };
    }

    private static Page ReadPage(SqliteDataReader r)
    {
        var i = 0;
        return new Page
        {
            Id = r.GetGuid(i++),
            BookId = r.GetGuid(i++),
            PageNumber = r.GetInt32(i++),
            ImageBlobPath = Text(r, i++),
            OriginalOcrText = Text(r, i++),
            ReferenceText = Text(r, i++),
            Pinyin = Text(r, i++),
            EnglishTranslation = Text(r, i++),
            Skipped = r.GetBoolean(i++),
            EditedBy = OptGuid(r, i++),
            EditedAt = OptTime(r, i++),
            UpdatedAt = r.GetDateTimeOffset(i++),
            Version = r.GetInt32(i++),
            PrintedPinyin = Text(r, i++),
            TextSource = Text(r, i++),
            TextSourceAt = OptTime(r, i++),
        };
    }

    private static ReadingSession ReadSession(SqliteDataReader r)
    {
        var i = 0;
        return new ReadingSession
        {
            Id = r.GetGuid(i++),
            UserId = r.GetGuid(i++),
            BookId = OptGuid(r, i++),
            StartedAt = r.GetDateTimeOffset(i++),
            EndedAt = OptTime(r, i++),
            Mode = ParseEnum<SessionMode>(r, i++),
            DeviceName = Text(r, i++),
            AppVersion = Text(r, i++),
            Remark = Text(r, i++),
            RecordingBlobPath = Text(r, i++),
            CaptureId = OptGuid(r, i++),
            CaptureKind = Text(r, i++),
            EchoUnit = Text(r, i++),
            Status = ParseEnum<SessionStatus>(r, i++),
            UpdatedAt = r.GetDateTimeOffset(i++),
            OriginalRecordingBlobPath = Text(r, i++),
        };
    }

    private static Analysis ReadAnalysis(SqliteDataReader r)
    {
        var i = 0;
        return new Analysis
        {
            SessionId = r.GetGuid(i++),
            OverallScorePct = r.GetDouble(i++),
            WordsExpected = r.GetInt32(i++),
            WordsCorrect = r.GetInt32(i++),
            WordsMissed = r.GetInt32(i++),
            WordsSubstituted = r.GetInt32(i++),
            WordsInserted = r.GetInt32(i++),
            TranscriptJson = Text(r, i++),
            AlignmentJson = Text(r, i++),
            GeneratedAt = r.GetDateTimeOffset(i++),
            AnalysisAppVersion = Text(r, i++),
            PartialWordsAttempted = OptInt(r, i++),
            PartialWordsTotal = OptInt(r, i++),
            ReferenceScope = Text(r, i++)!,
        };
    }

    private static SyncQueueEntry ReadQueueEntry(SqliteDataReader r)
    {
        var i = 0;
        return new SyncQueueEntry
        {
            Id = r.GetGuid(i++),
            EntityType = r.GetString(i++),
            EntityId = r.GetGuid(i++),
            Operation = r.GetString(i++),
            PayloadJson = Text(r, i++) ?? "",
            AttemptCount = r.GetInt32(i++),
            LastError = Text(r, i++),
            CreatedAt = r.GetDateTimeOffset(i++),
            LastAttemptAt = OptTime(r, i++),
        };
    }

    // ---- ILocalMirror

    Task ILocalMirror.EnsureCreatedAsync(CancellationToken ct) => EnsureSchemaAsync(ct);

    Task ILocalMirror.UpsertUserAsync(User user, CancellationToken ct) => SaveUserAsync(user, ct);

    Task<User?> ILocalMirror.GetUserByAuthIdAsync(Guid authUserId, CancellationToken ct) => GetUserAsync(authUserId, ct);

    Task ILocalMirror.DeleteUserByAuthIdAsync(Guid authUserId, CancellationToken ct) =>
        ExecuteWriteAsync("DELETE FROM Users WHERE AuthUserId = @au;", cmd => cmd.Parameters.Bind("@au", authUserId), ct);

    async Task ILocalMirror.ReplaceFamilyBooksAsync(Guid familyId, IReadOnlyList<Book> books, CancellationToken ct)
    {
        await DeleteAbsentAsync("Books", "FamilyId", familyId, books.Select(b => b.Id), ct);
        await SaveBooksAsync(books, ct);
    }

    Task<IReadOnlyList<Book>> ILocalMirror.GetFamilyBooksAsync(Guid familyId, CancellationToken ct) =>
        GetBooksByFamilyIdAsync(familyId, ct);

    async Task ILocalMirror.ReplaceBookPagesAsync(Guid bookId, IReadOnlyList<Page> pages, CancellationToken ct)
    {
        await DeleteAbsentAsync("Pages", "BookId", bookId, pages.Select(p => p.Id), ct);
        await SavePagesAsync(pages, ct);
    }

    Task<IReadOnlyList<Page>> ILocalMirror.GetBookPagesAsync(Guid bookId, CancellationToken ct) =>
        GetPagesByBookIdAsync(bookId, ct);

    Task<int> ILocalMirror.DeleteOrphanPagesAsync(CancellationToken ct) =>
        ExecuteWriteAsync("DELETE FROM Pages WHERE BookId NOT IN (SELECT Id FROM Books);", _ => { }, ct);

    Task ILocalMirror.UpsertSessionsAsync(IReadOnlyList<ReadingSession> sessions, CancellationToken ct) =>
        SaveReadingSessionsAsync(sessions, ct);

    Task ILocalMirror.UpsertSessionAsync(ReadingSession session, CancellationToken ct) =>
        SaveReadingSessionsAsync([session], ct);

    Task<ReadingSession?> ILocalMirror.GetSessionAsync(Guid sessionId, CancellationToken ct) =>
        GetReadingSessionAsync(sessionId, ct);

    async Task<IReadOnlyList<ReadingSession>> ILocalMirror.GetSessionsForUserAsync(Guid userId,
        DateTimeOffset? from, DateTimeOffset? to, CancellationToken ct) =>
        (await GetReadingSessionsAsync(from, to, ct)).Where(s => s.UserId == userId).ToList();

    Task<IReadOnlyList<ReadingSession>> ILocalMirror.GetAllSessionsAsync(DateTimeOffset? from,
        DateTimeOffset? to, CancellationToken ct) =>
        GetReadingSessionsAsync(from, to, ct);

    Task ILocalMirror.DeleteSessionAsync(Guid sessionId, CancellationToken ct) =>
        ((ILocalMirror)this).DeleteSessionsAsync([sessionId], ct);

    /// <summary>Removes the sessions and their analyses; returns the number of sessions removed.</summary>
    async Task<int> ILocalMirror.DeleteSessionsAsync(IReadOnlyCollection<Guid> sessionIds, CancellationToken ct)
    {
        await DeleteAnalysesBySessionIdsAsync(sessionIds, ct);
        var deleted = 0;
        foreach (var id in sessionIds)
            deleted += await DeleteReadingSessionAsync(id, ct);
        return deleted;
    }

    Task ILocalMirror.UpsertAnalysisAsync(Analysis analysis, CancellationToken ct) => SaveAnalysisAsync(analysis, ct);

    Task<Analysis?> ILocalMirror.GetAnalysisAsync(Guid sessionId, CancellationToken ct) =>
        GetAnalysisBySessionIdAsync(sessionId, ct);

    Task<IReadOnlyDictionary<Guid, Analysis>> ILocalMirror.GetAnalysesForSessionsAsync(
        IReadOnlyCollection<Guid> sessionIds, CancellationToken ct) =>
        GetAnalysesBySessionIdsAsync(sessionIds, ct);

    Task ILocalMirror.EnqueueAsync(SyncQueueEntry entry, CancellationToken ct) => SaveSyncQueueEntryAsync(entry, ct);

    Task<IReadOnlyList<SyncQueueEntry>> ILocalMirror.GetQueueAsync(string? entityType, CancellationToken ct) =>
        GetPendingSyncQueueAsync(entityType, ct);

    /// <summary>Rewrites the queue row in place; the row stays queued.</summary>
    Task ILocalMirror.UpdateQueueEntryAsync(SyncQueueEntry entry, CancellationToken ct) =>
        ExecuteWriteAsync($"INSERT OR REPLACE INTO SyncQueue ({SqliteMirrorRows.QueueColumns}) " +
            "VALUES (@id, @et, @eid, @op, @pj, @ac, @le, @ca, @la);",
            cmd => SqliteMirrorRows.BindQueueEntry(cmd, entry), ct);

    Task ILocalMirror.DeleteQueueEntryAsync(Guid entryId, CancellationToken ct) => DeleteSyncQueueEntryAsync(entryId, ct);
}
