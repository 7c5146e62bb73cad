/*
 * Stores recall-check runs by queuing each new run in an offline outbox and reads them straight
 * from Postgrest. RecordAsync clears the run's user id, serializes it once for the local copy, and
 * gives the outbox a callback that converts the run to a SupabaseRecallCheckRunRow and inserts it
 * live. Every read maps rows back through ToCloudModel, which parses the answers text into
 * outcomes. DrainAsync forwards to the outbox so queued writes can be replayed later.
 */
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Exceptions;
using Supabase.Postgrest.Models;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Connectivity;
using AlmeBex.Core.CloudBackend.Data.LocalMirror;
using AlmeBex.Core.CloudBackend.Data.Sync;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Services;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// Supabase-backed implementation of <see cref="IRecallCheckRepository"/>.
/// New runs are queued through the offline outbox; reads query
/// Postgrest directly.
/// </summary>
public sealed class SupabaseRecallCheckRepository :
    IRecallCheckRepository,
    IOfflineOutbox
{
    private readonly Supabase.Client _supabase;
    private readonly ILogger<SupabaseRecallCheckRepository> _logger;
    /// <summary>
    /// Built in the constructor from the same client, so queued inserts and direct reads share one
    /// Supabase connection.
    /// </summary>
    private readonly RecallCheckOutbox _outbox;

    public SupabaseRecallCheckRepository(
        Supabase.Client supabase,
        IAuthService auth,
        ILocalMirror mirror,
        IConnectivity conn,
        ILogger<SupabaseRecallCheckRepository> logger)
    {
        _supabase = supabase ??
            throw new ArgumentNullException(nameof(supabase));
        _logger = logger ??
            throw new ArgumentNullException(nameof(logger));
        _outbox = new RecallCheckOutbox(
            supabase, auth, mirror, conn, logger);
    }

    public async Task RecordAsync(
        RecallCheckRun run, CancellationToken ct = default)
    {
        if (run is null)
            throw new ArgumentNullException(nameof(run));
        // The Supabase INSERT path stamps user_id from the
        // authenticated session.
        var sanitized = run with { UserId = Guid.Empty };
        // Serialized once from the sanitized run; the live callback returns this same string, so
        // the local copy and the live result never differ.
        var localJson = AlmeBex.Core.CloudBackend.Models.RecallCheckRunJson
            .Serialize(sanitized);
        await _outbox.EnqueueAsync(
            operation: Data.Offline.OfflineOperation.Insert,
            method: OfflineMethod.Add,
            target: AlmeBex.Core.CloudBackend.Models.Tables.RecallCheckRuns,
            objectId: sanitized.Id,
            local: localJson,
            tryLive: async (_, token) =>
            {
                // Conversion and insert run only when the outbox invokes the callback; the
                // callback uses the token the outbox passes and ignores its first argument.
                var record = SupabaseRecallCheckRunRow.FromCloudModel(sanitized);
                await _supabase.Postgrest.Table<SupabaseRecallCheckRunRow>()
                    .Insert(record, cancellationToken: token).ConfigureAwait(false);
                return localJson;
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Always returns runs oldest first, even though each query sorts newest first; the shown code
    /// never returns null despite the nullable return type.
    /// </summary>
    public async Task<IReadOnlyList<RecallCheckRun>?>
        GetHistoryAsync(
            Guid userId, Guid? bookId, int limit = 50,
            CancellationToken ct = default)
    {
        // Book-scoped: defer to GetRunsByBookAsync.
        if (bookId is Guid b)
        {
            // Worked example: if the book has runs E, D, C, B, A (newest first) and limit is 3,
            // Take gives E, D, C and Reverse returns C, D, E.
            var byBook = await GetRunsByBookAsync(
                userId, b, ct).ConfigureAwait(false);
            // Keeps the first limit entries (the newest) of GetRunsByBookAsync's newest-first list
            // and returns them in chronological order. int.MaxValue returns the whole list
            // chronologically, and zero or a negative limit yields an empty list.
            if (limit < int.MaxValue)
                return byBook.Take(Math.Max(0, limit))
                    .Reverse().ToList();
            return byBook.Reverse().ToList();
        }
        // Book-independent history: query the user's recent runs.
        var rows = await _supabase.Postgrest
            .Table<SupabaseRecallCheckRunRow>()
            .Where(r => r.UserId == userId)
            .Order(r => r.StartedAt, Supabase.Postgrest.Constants.Ordering.Descending)
            .Limit(limit)
            .Get(ct)
            .ConfigureAwait(false);
        // Reverse chronological -> chronological order.
        return rows.Models.Select(r => r.ToCloudModel()).Reverse().ToList();
    }

    /// <summary>
    /// Same query as the unscoped branch of GetHistoryAsync, but the rows stay newest first.
    /// </summary>
    public async Task<IReadOnlyList<RecallCheckRun>>
        GetRunsForUserAsync(
            Guid userId, int limit = 50, CancellationToken ct = default)
    {
        var rows = await _supabase.Postgrest
            .Table<SupabaseRecallCheckRunRow>()
            .Where(r => r.UserId == userId)
            .Order(r => r.StartedAt, Supabase.Postgrest.Constants.Ordering.Descending)
            .Limit(limit)
            .Get(ct)
            .ConfigureAwait(false);
        return [.. rows.Models.Select(r => r.ToCloudModel())];
    }

    /// <summary>
    /// Applies no limit, so it fetches every matching run; GetHistoryAsync relies on this
    /// newest-first order before it trims and reverses.
    /// </summary>
    public async Task<IReadOnlyList<RecallCheckRun>>
        GetRunsByBookAsync(
            Guid userId, Guid bookId, CancellationToken ct = default)
    {
        var rows = await _supabase.Postgrest
            .Table<SupabaseRecallCheckRunRow>()
            .Where(r => r.UserId == userId)
            .Where(r => r.BookId == bookId)
            .Order(r => r.StartedAt, Supabase.Postgrest.Constants.Ordering.Descending)
            .Get(ct)
            .ConfigureAwait(false);
        return [.. rows.Models.Select(r => r.ToCloudModel())];
    }

    /// <summary>Newest first; a null filter leaves that dimension open.</summary>
    public async Task<IReadOnlyList<RecallCheckRun>> QueryAsync(
        Guid? userId, Guid? bookId, CancellationToken ct = default)
    {
        // Filters are added only for non-null arguments, so QueryAsync(null, null) requests the
        // whole table, newest first.
        var table = _supabase.Postgrest.Table<SupabaseRecallCheckRunRow>()
            .Order(r => r.StartedAt, Supabase.Postgrest.Constants.Ordering.Descending);
        if (userId is Guid u) table = table.Where(r => r.UserId == u);
        if (bookId is Guid b) table = table.Where(r => r.BookId == b);
        var rows = await table.Get(ct).ConfigureAwait(false);
        return [.. rows.Models.Select(r => r.ToCloudModel())];
    }

    /// <summary>
    /// Deletes go straight to Postgrest rather than through the outbox, so unlike RecordAsync this
    /// call needs a live request to take effect.
    /// </summary>
    public async Task DeleteAsync(Guid runId, CancellationToken ct = default) =>
        await _supabase.Postgrest.Table<SupabaseRecallCheckRunRow>()
            .Where(r => r.Id == runId)
            .Delete(cancellationToken: ct)
            .ConfigureAwait(false);

    /// <summary>
    /// Implements IOfflineOutbox by handing the replay of queued writes to the inner outbox.
    /// </summary>
    public Task<int> DrainAsync(CancellationToken ct = default) => _outbox.DrainAsync(ct);
}

/// <summary>
/// Postgrest projection of <c>recall_check_runs</c>. The
/// <c>answers</c> column is a JSONB array carried as raw JSON text.
/// </summary>
[Table("recall_check_runs")]
internal sealed class SupabaseRecallCheckRunRow : BaseModel
{
    /// <summary>
    /// shouldInsert is true, so the Id assigned on the client is sent with the insert and matches
    /// the objectId the run was queued under.
    /// </summary>
    [PrimaryKey("id", shouldInsert: true)]
    public Guid Id { get; set; }

    [Column("user_id")]
    public Guid UserId { get; set; }

    [Column("book_id")]
    public Guid? BookId { get; set; }

    [Column("book_title_snapshot")]
    public string? BookTitleSnapshot { get; set; }

    [Column("language")]
    public string Language { get; set; } = string.Empty;

    [Column("started_at")]
    public DateTimeOffset StartedAt { get; set; }

    [Column("completed_at")]
    public DateTimeOffset CompletedAt { get; set; }

    [Column("app_version")]
    public string AppVersion { get; set; } = string.Empty;

    /// <summary>
    /// Holds the JSONB array as raw JSON text and defaults to an empty array.
    /// </summary>
    [Column("answers")]
    [JsonConverter(typeof(AlmeBex.Core.CloudBackend.Models.RawJsonStringConverter))]
    public string AnswersJson { get; set; } = "[]";

    [Column("completed")]
    public bool Completed { get; set; }

    /// <summary>
    /// Both ToCloudModel and FromCloudModel use these options, so answers are written and read with
    /// the same web naming rules.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions AnswersJsonOptions = new(System.Text.Json.JsonSerializerDefaults.Web);

    /// <summary>
    /// Blank or whitespace answers text is read as "[]", and a JSON null deserializes to null and
    /// is replaced with an empty list, so Answers is never null here.
    /// </summary>
    public RecallCheckRun ToCloudModel() => new()
    {
        Id = Id,
        UserId = UserId,
        BookId = BookId,
        BookTitleSnapshot = BookTitleSnapshot,
        Language = Language,
        StartedAt = StartedAt,
        CompletedAt = CompletedAt,
        AppVersion = AppVersion,
        Answers = System.Text.Json.JsonSerializer.Deserialize<List<AlmeBex.Core.Recall.RecallOutcome>>(
            string.IsNullOrWhiteSpace(AnswersJson) ? "[]" : AnswersJson, AnswersJsonOptions) ?? [],
        Completed = Completed,
    };

    /// <summary>
    /// UserId is copied unchanged, so rows built from RecordAsync carry Guid.Empty. A null
    /// AppVersion becomes an empty string to match the non-null property.
    /// </summary>
    public static SupabaseRecallCheckRunRow FromCloudModel(RecallCheckRun run) => new()
    {
        Id = run.Id,
        UserId = run.UserId,
        BookId = run.BookId,
        BookTitleSnapshot = run.BookTitleSnapshot,
        Language = run.Language,
        StartedAt = run.StartedAt,
        CompletedAt = run.CompletedAt,
        AppVersion = run.AppVersion ?? string.Empty,
        AnswersJson = System.Text.Json.JsonSerializer.Serialize(run.Answers, AnswersJsonOptions),
        Completed = run.Completed,
    };
}
