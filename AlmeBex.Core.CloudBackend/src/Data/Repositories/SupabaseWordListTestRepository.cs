/*
 * Stores and reads word-list test attempts in the word_list_tests table through the Supabase
 * client, one row per attempt. SaveAsync inserts a row and returns the id the server assigns.
 * GetHistoryAsync lists attempts newest first, optionally filtered by user and book. GetByIdAsync
 * finds one attempt by session id, and UpdateAsync rewrites the re-graded counters and details of
 * an existing row. Each call times the server round trip with a Stopwatch and writes log lines
 * tagged with an operation label from Constants. SupabaseWordListTestRow maps the table's columns.
 */
using System.Diagnostics;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Supabase;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using Supabase.Postgrest.Responses;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// Cloud repository for word-list test attempts, backed by Supabase PostgREST.
///
/// One row per finished test: the per-attempt summary plus the serialized pick
/// list in details. id is PK; users see/create/update their own attempts via
/// the PostgREST surface once RLS is enabled (see `database-migration.sql`).
///
/// OFFLINE QUEUE N/A for v1: the writer (WordListTestsViewModel) awaits the
/// save and reports failure to the user, matching the existing practice-test
/// save pattern.
/// </summary>
public sealed class SupabaseWordListTestRepository : IWordListTestRepository
{
    private readonly Client _supabase;
    private readonly ILogger<SupabaseWordListTestRepository> _logger;
    /// <summary>
    /// May be null. SaveAsync then takes the user id from the Supabase client's own session.
    /// </summary>
    private readonly IAuthService? _auth;

    /// <summary>auth is optional; with it a test is saved under the app user the history is read by.</summary>
    public SupabaseWordListTestRepository(Client supabase, ILogger<SupabaseWordListTestRepository> logger, IAuthService? auth = null)
    {
        _supabase = supabase;
        _logger = logger;
        _auth = auth;
    }

    /// <summary>The operation labels of the log lines.</summary>
    private static class Constants
    {
        /// <summary>
        /// Used on the save lines, the list start line and the update lines. OperationHistory tags
        /// the list done line and the getById line.
        /// </summary>
        public const string OperationWordChoice = "word-choice";
        public const string OperationHistory = "history";
    }

    public async Task<Guid?> SaveAsync(
        Guid bookId, int itemsTotal, int itemsCorrect, double accuracyPct,
        int? durationMs, int? sectionIndex, Guid? sessionId, string? detailsJson, CancellationToken ct)
    {
        // The timing covers building the row and the insert round trip.
        var sw = Stopwatch.StartNew();
        // The username slot is always a dash. bytes is the character length of detailsJson, or 0
        // when it is null.
        _logger.LogInformation(
            "[{Username}][{Op}] supabase.save start size={Size} correct={Correct} accuracy={Accuracy:F1}% durMs={DurationMs} section={Section} sess={Session} bytes={Bytes}",
            "—", Constants.OperationWordChoice, itemsTotal, itemsCorrect, accuracyPct,
            durationMs, sectionIndex, sessionId, detailsJson?.Length ?? 0);
        var row = new SupabaseWordListTestRow
        {
            FamilyId = Guid.Empty, // resolved server-side from current_user_family_id()
            UserId = _auth?.CurrentUserId
                ?? (Guid.TryParse(_supabase.Auth.CurrentUser?.Id, out var currentUserId) ? currentUserId : Guid.Empty),
            BookId = bookId,
            BookTitleSnapshot = null,
            SectionIndex = sectionIndex,
            SessionId = sessionId,
            ItemsTotal = itemsTotal,
            ItemsCorrect = itemsCorrect,
            AccuracyPct = accuracyPct,
            DurationMs = durationMs,
            Details = detailsJson,
            TakenAt = DateTimeOffset.UtcNow,
        };

        // The id is not sent (shouldInsert: false), so it is read from the returned model. It is
        // null when the response carries no model.
        var response = await _supabase.From<SupabaseWordListTestRow>().Insert(row, cancellationToken: ct);
        sw.Stop();
        var id = response.Model?.Id;
        _logger.LogInformation(
            "[{Username}][{Op}] supabase.save done ms={ProviderMs} id={Id}",
            "—", Constants.OperationWordChoice, sw.Elapsed.TotalMilliseconds, id);
        return id;
    }

    public async Task<IReadOnlyList<WordListTest>> GetHistoryAsync(Guid? userId, Guid? bookId, CancellationToken ct)
    {
        // The PostgREST query-builder generic doesn't chain like an expression;
        // build the filtered/ordered chain per branch instead.
        var captured = bookId.HasValue;
        _logger.LogInformation(
            "[{Username}][{Op}] supabase.list start user={User} book={Book}",
            "—", Constants.OperationWordChoice, userId, bookId);
        var sw = Stopwatch.StartNew();
        ModeledResponse<SupabaseWordListTestRow> r;
        // The four branches cover the combinations of the two optional filters. A null filter puts
        // no restriction on that column. Every branch orders by taken_at descending.
        if (userId is null)
        {
            r = bookId is null
                ? await _supabase.From<SupabaseWordListTestRow>()
                    .Order("taken_at", Supabase.Postgrest.Constants.Ordering.Descending).Get(ct)
                : await _supabase.From<SupabaseWordListTestRow>()
                    .Where(t => t.BookId == bookId!.Value)
                    .Order("taken_at", Supabase.Postgrest.Constants.Ordering.Descending).Get(ct);
        }
        else
        {
            r = bookId is null
                ? await _supabase.From<SupabaseWordListTestRow>()
                    .Where(t => t.UserId == userId.Value)
                    .Order("taken_at", Supabase.Postgrest.Constants.Ordering.Descending).Get(ct)
                : await _supabase.From<SupabaseWordListTestRow>()
                    .Where(t => t.UserId == userId.Value && t.BookId == bookId!.Value)
                    .Order("taken_at", Supabase.Postgrest.Constants.Ordering.Descending).Get(ct);
        }
        sw.Stop();
        // Rows map one-to-one in the order the server returns them, newest first.
        var result = r.Models.Select(m => new WordListTest(m.Id, m.UserId, m.BookId, m.BookTitleSnapshot,
            m.SectionIndex, m.SessionId, m.ItemsTotal, m.ItemsCorrect,
            m.AccuracyPct, m.DurationMs, m.Details, m.TakenAt)).ToList();
        _logger.LogInformation(
            "[{Username}][{Op}] supabase.list done ms={ProviderMs} rows={Result} captured-book={Captured}",
            "—", Constants.OperationHistory, sw.Elapsed.TotalMilliseconds, result.Count, captured);
        return result;
    }

    public async Task<WordListTest?> GetByIdAsync(Guid sessionId, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        // Matches on session_id, not the primary key. If several rows share a session id, the
        // first one returned is used.
        var r = await _supabase.From<SupabaseWordListTestRow>().Where(t => t.SessionId == sessionId).Get(ct);
        sw.Stop();
        var m = r.Models.FirstOrDefault();
        _logger.LogInformation(
            "[{Username}][{Op}] supabase.getById done ms={ProviderMs} found={Found} sess={Session}",
            "—", Constants.OperationHistory, sw.Elapsed.TotalMilliseconds, m is not null, sessionId);
        // Returns null when no row has that session id.
        return m is null ? null : new WordListTest(m.Id, m.UserId, m.BookId, m.BookTitleSnapshot,
            m.SectionIndex, m.SessionId, m.ItemsTotal, m.ItemsCorrect,
            m.AccuracyPct, m.DurationMs, m.Details, m.TakenAt);
    }

    /// <summary>
    /// testId is matched against the primary key id, although the log lines print it under the sess
    /// label.
    /// </summary>
    public async Task<bool> UpdateAsync(Guid testId, int itemsCorrect, double accuracyPct,
        string? detailsJson, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        _logger.LogInformation(
            "[{Username}][{Op}] supabase.update start sess={Session} correct={Correct} accuracy={Accuracy:F1}% bytes={Bytes}",
            "—", Constants.OperationWordChoice, testId, itemsCorrect, accuracyPct, detailsJson?.Length ?? 0);
        // items_total/section_index/session_id are free-play-invariant; only the
        // re-graded counters + details rewrite.
        await _supabase.From<SupabaseWordListTestRow>()
            .Where(t => t.Id == testId)
            .Set(t => t.ItemsCorrect, itemsCorrect)
            .Set(t => t.AccuracyPct, accuracyPct)
            .Set(t => t.Details!, detailsJson!)
            .Update(cancellationToken: ct);
        // The method reports one row and returns true once the update call completes without
        // throwing.
        sw.Stop();
        _logger.LogInformation(
            "[{Username}][{Op}] supabase.update done ms={ProviderMs} rows={Rows} sess={Session}",
            "—", Constants.OperationWordChoice, sw.Elapsed.TotalMilliseconds, 1, testId);
        return true;
    }
}

/// <summary>
/// Maps the word_list_tests table. The lambdas in the queries above resolve to the column names
/// given here.
/// </summary>
[Supabase.Postgrest.Attributes.Table("word_list_tests")]
internal class SupabaseWordListTestRow : BaseModel
{
    /// <summary>
    /// Inserts leave id out, so the server assigns it and returns it in the insert response.
    /// </summary>
    [PrimaryKey("id", shouldInsert: false)]
    public Guid Id { get; set; }

    [Column("family_id")] public Guid FamilyId { get; set; }
    [Column("user_id")] public Guid UserId { get; set; }
    /// <summary>
    /// Book, section, session and duration are nullable and may be absent on a row.
    /// </summary>
    [Column("book_id")] public Guid? BookId { get; set; }
    [Column("book_title_snapshot")] public string? BookTitleSnapshot { get; set; }
    [Column("section_index")] public int? SectionIndex { get; set; }
    [Column("session_id")] public Guid? SessionId { get; set; }
    [Column("items_total")] public int ItemsTotal { get; set; }
    [Column("items_correct")] public int ItemsCorrect { get; set; }
    [Column("accuracy_pct")] public double AccuracyPct { get; set; }
    [Column("duration_ms")] public int? DurationMs { get; set; }
    /// <summary>
    /// Holds the serialized pick list as JSON text and is serialized through
    /// RawJsonStringConverter.
    /// </summary>
    [Column("details"), JsonConverter(typeof(RawJsonStringConverter))] public string? Details { get; set; }
    /// <summary>
    /// Set on the client at save time; history queries sort by this column.
    /// </summary>
    [Column("taken_at")] public DateTimeOffset TakenAt { get; set; }
}
