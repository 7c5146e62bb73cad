/*
 * Stores and reads school spelling test results through Postgrest tables, with the photos of each
 * test held in a storage bucket. Each result is one row per reader, book and section, and its
 * marked words sit in a child table keyed by the result id. Save, replace-words and delete each
 * work on one table, so a caller that needs both a result and its words makes the two calls
 * itself, result first, so that it has the id for the words. Photo keys returned by the upload are
 * relative to the bucket; the signed-URL and delete paths add the bucket prefix back before
 * calling the blob service.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Supabase;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// Supabase Postgrest + blob implementation of <see cref="ISchoolSpellingResultRepository"/> —
/// mirrors the columns of the <c>school_spelling_results</c> /
/// <c>school_spelling_result_words</c> tables.
///
/// The bucket id is <c>spelling</c>; objects are keyed
/// <c>{readerAuthUserId}/{resultId}/{name}.jpg</c>.
/// </summary>
public sealed class SupabaseSchoolSpellingResultRepository : ISchoolSpellingResultRepository
{
    /// <summary>
    /// Used two ways: as the prefix of blob-service paths and as the bucket name passed to the
    /// storage client on upload.
    /// </summary>
    private const string Bucket = "spelling";
    /// <summary>
    /// Signed photo URLs handed out by GetPhotoUrlAsync stop working one hour after they are
    /// issued.
    /// </summary>
    private static readonly TimeSpan PhotoUrlValidity = TimeSpan.FromHours(1);

    private readonly Supabase.Client _supabase;
    private readonly IBlobStorageService _blob;
    private readonly IAuthService _auth;
    private readonly ILogger<SupabaseSchoolSpellingResultRepository> _logger;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public SupabaseSchoolSpellingResultRepository(
        Supabase.Client supabase,
        IBlobStorageService blob,
        IAuthService auth,
        ILogger<SupabaseSchoolSpellingResultRepository> logger)
    {
        // Each dependency is checked here, so a missing one fails at construction rather than at
        // the first query.
        ArgumentNullException.ThrowIfNull(supabase);
        ArgumentNullException.ThrowIfNull(blob);
        ArgumentNullException.ThrowIfNull(auth);
        ArgumentNullException.ThrowIfNull(logger);
        _supabase = supabase;
        _blob = blob;
        _auth = auth;
        _logger = logger;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public async Task<SchoolSpellingResult?> GetAsync(Guid readerId, Guid bookId, int sectionIndex, CancellationToken ct)
    {
        // Goes through the same newest-test-date lookup that SaveAsync uses, so a read returns the
        // row a later save would overwrite.
        var row = await FindLatestRowAsync(readerId, bookId, sectionIndex, ct);
        return row == null ? null : Map(row);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public async Task<IReadOnlyDictionary<int, SchoolSpellingResult>> GetForBookAsync(Guid readerId, Guid bookId, CancellationToken ct)
    {
        // One query for the row set — never a per-section round trip. Latest row per
        // section wins (newest test_date is applied first and a section already seen is skipped).
        var response = await _supabase.From<SupabaseSchoolSpellingResultRow>()
            .Filter("user_id", Supabase.Postgrest.Constants.Operator.Equals, readerId.ToString())
            .Filter("book_id", Supabase.Postgrest.Constants.Operator.Equals, bookId.ToString())
            .Order("test_date", Supabase.Postgrest.Constants.Ordering.Descending)
            .Get();
        // A null response or model list becomes an empty list, so the loop below yields an empty
        // dictionary rather than throwing.
        var rows = response?.Models ?? (IReadOnlyList<SupabaseSchoolSpellingResultRow>)Array.Empty<SupabaseSchoolSpellingResultRow>();

        // Example: rows for sections 2, 2 and 5 arrive newest first; the first section-2 row is
        // kept, the second is skipped, and the result has keys 2 and 5.
        var byIndex = new Dictionary<int, SchoolSpellingResult>(rows.Count);
        foreach (var row in rows)
        {
            if (byIndex.ContainsKey(row.SectionIndex)) continue; // an older row for an already-superseded section
            byIndex[row.SectionIndex] = Map(row);
        }
        return byIndex;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public async Task<IReadOnlyList<SchoolSpellingResult>> GetForReaderAsync(Guid readerId, CancellationToken ct)
    {
        var response = await _supabase.From<SupabaseSchoolSpellingResultRow>()
            .Filter("user_id", Supabase.Postgrest.Constants.Operator.Equals, readerId.ToString())
            .Order("test_date", Supabase.Postgrest.Constants.Ordering.Descending)
            .Get();
        // As in GetForBookAsync, a missing response is treated as no rows.
        var rows = response?.Models ?? (IReadOnlyList<SupabaseSchoolSpellingResultRow>)Array.Empty<SupabaseSchoolSpellingResultRow>();
        // Unlike GetForBookAsync, every row is returned across all books and sections, newest
        // first, with no per-section deduplication.
        return rows.Select(r => Map(r)).ToList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public async Task<IReadOnlyList<SchoolSpellingResultWord>> GetWordsAsync(Guid resultId, CancellationToken ct)
    {
        // Words come back sorted by ordinal ascending, so callers get them in the order they were
        // numbered when written.
        var response = await _supabase.From<SupabaseSchoolSpellingResultWordRow>()
            .Filter("result_id", Supabase.Postgrest.Constants.Operator.Equals, resultId.ToString())
            .Order("ordinal", Supabase.Postgrest.Constants.Ordering.Ascending)
            .Get();
        var wordRows = response?.Models ?? (IReadOnlyList<SupabaseSchoolSpellingResultWordRow>)Array.Empty<SupabaseSchoolSpellingResultWordRow>();
        // The confidence column is stored as the enum name; a value that does not parse (any case)
        // falls back to Low instead of throwing.
        return wordRows.Select(w => new SchoolSpellingResultWord
        {
            Id = w.Id,
            ResultId = w.ResultId,
            Ordinal = w.Ordinal,
            WordText = w.WordText,
            IsCorrect = w.IsCorrect,
            Transcription = w.Transcription,
            Confidence = Enum.TryParse<SchoolSpellingConfidence>(w.Confidence, ignoreCase: true, out var confidence) ? confidence : SchoolSpellingConfidence.Low,
            NeedsParentReview = w.NeedsParentReview,
            CreatedAt = w.CreatedAt,
        }).ToList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public async Task<SchoolSpellingResult> SaveAsync(SchoolSpellingResult result, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Reusing the id of the newest row for this reader, book and section makes the upsert
        // overwrite that row; only when none exists does the result's own id start a new row.
        var existing = await FindLatestRowAsync(result.ReaderId, result.BookId, result.SectionIndex, ct);
        // Example: an earlier row for section 3 exists, so a new result for section 3 takes its id
        // and replaces it instead of adding a second row for that section.
        var model = new SupabaseSchoolSpellingResultRow
        {
            Id = existing?.Id ?? result.Id,
            FamilyId = result.FamilyId,
            UserId = result.ReaderId,
            BookId = result.BookId,
            SectionIndex = result.SectionIndex,
            TestDateRaw = result.TestDate.ToString("yyyy-MM-dd"),
            MarksAwarded = result.MarksAwarded,
            MarksTotal = result.MarksTotal,
            PhotoBlobPath = result.PhotoBlobPath,
            PhotoBlobPaths = result.PhotoBlobPaths.Count == 0 ? null : result.PhotoBlobPaths.ToList(),
            EntrySource = result.EntrySource.ToString(),
            AnalysedAt = result.AnalysedAt,
            AnalysisAppVersion = result.AnalysisAppVersion,
            Notes = result.Notes,
            RecordedBy = result.RecordedBy,
            CreatedAt = result.CreatedAt,
            UpdatedAt = result.AnalysedAt ?? result.CreatedAt,
        };

        var response = await _supabase.From<SupabaseSchoolSpellingResultRow>().Upsert(model);
        // If the upsert returns no model, the locally built row is mapped instead, so the caller
        // still gets the values that were sent.
        var saved = response?.Models?.FirstOrDefault() ?? model;
        return Map(saved);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public async Task ReplaceWordsAsync(Guid resultId, IReadOnlyList<SchoolSpellingResultWord> words, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(words);
        // Wholesale: the list's earlier word rows go first.
        await _supabase.From<SupabaseSchoolSpellingResultWordRow>()
            .Filter("result_id", Supabase.Postgrest.Constants.Operator.Equals, resultId.ToString())
            .Delete(cancellationToken: ct);
        // Every word row gets a fresh id and the current UTC time; the incoming word's id and
        // result id are not used, and all rows are tied to the resultId argument.
        var models = words.Select(word => new SupabaseSchoolSpellingResultWordRow
        {
            Id = Guid.NewGuid(),
            ResultId = resultId,
            Ordinal = word.Ordinal,
            WordText = word.WordText,
            IsCorrect = word.IsCorrect,
            Transcription = word.Transcription,
            Confidence = word.Confidence.ToString(),
            NeedsParentReview = word.NeedsParentReview,
            CreatedAt = DateTimeOffset.UtcNow,
        }).ToList();
        // Because the new ids never match the old ones, skipping the delete above would leave the
        // old rows beside the new ones.
        await _supabase.From<SupabaseSchoolSpellingResultWordRow>().Upsert(models);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public async Task DeleteAsync(Guid resultId, CancellationToken ct)
    {
        // Only the id is set on this row; the delete matches the row by its primary key. Photos in
        // the bucket are not touched here; TryDeletePhotosAsync handles them.
        await _supabase.From<SupabaseSchoolSpellingResultRow>()
            .Delete(new SupabaseSchoolSpellingResultRow { Id = resultId });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public async Task<string> GetPhotoUrlAsync(string blobPath, CancellationToken ct)
    {
        // The blobPath is relative to the bucket, as returned by UploadPhotoForReaderAsync, and
        // the bucket name is put in front here.
        return await _blob.GetSignedUrlAsync($"{Bucket}/{blobPath}", PhotoUrlValidity, ct);
    }

    /// <summary>
    /// Uploads the pre-resized/EXIF-stripped JPEG bytes to the spelling bucket and returns
    /// the object's storage key.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public async Task<string> UploadPhotoForReaderAsync(Guid readerAuthUserId, Guid resultId, byte[] jpeg, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(jpeg);
        // The N format gives 32 hex digits with no dashes, so every upload gets its own object
        // name under the reader and result folders.
        var key = $"{readerAuthUserId}/{resultId}/{Guid.NewGuid():N}.jpg";
        using var stream = new MemoryStream(jpeg, writable: false);
        // Upsert is off, so an upload whose key already exists fails rather than replacing the
        // stored object.
        await _supabase.Storage.From(Bucket).Upload(jpeg, key, new Supabase.Storage.FileOptions
        {
            ContentType = "image/jpeg",
            Upsert = false,
        });
        // The key is returned without the bucket prefix; it is the form GetPhotoUrlAsync and
        // TryDeletePhotosAsync expect.
        return key;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public async Task TryDeletePhotosAsync(IReadOnlyList<string> blobPaths, CancellationToken ct)
    {
        foreach (var blobPath in blobPaths)
        {
            // Any exception from one delete, cancellation included, is logged as a warning and the
            // loop goes on to the next path, so a failed delete is never passed to the caller.
            try
            {
                await _blob.DeleteAsync($"{Bucket}/{blobPath}", ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "school_spelling_results: failed to delete blob '{BlobPath}'.", blobPath);
            }
        }
    }

    /// <summary>
    /// Limit(1) after sorting by test date newest first returns at most the single latest row; null
    /// when the reader has no row for that book and section.
    /// </summary>
    private async Task<SupabaseSchoolSpellingResultRow?> FindLatestRowAsync(Guid readerId, Guid bookId, int sectionIndex, CancellationToken ct)
    {
        var response = await _supabase.From<SupabaseSchoolSpellingResultRow>()
            .Filter("user_id", Supabase.Postgrest.Constants.Operator.Equals, readerId.ToString())
            .Filter("book_id", Supabase.Postgrest.Constants.Operator.Equals, bookId.ToString())
            .Filter("section_index", Supabase.Postgrest.Constants.Operator.Equals, sectionIndex.ToString())
            .Order("test_date", Supabase.Postgrest.Constants.Ordering.Descending)
            .Limit(1)
            .Get();
        return response?.Models?.FirstOrDefault();
    }

    /// <summary>
    /// Turns a row into the domain result; ReaderId and UserId are both filled from the user_id
    /// column, and score_pct and updated_at are not read.
    /// </summary>
    private static SchoolSpellingResult Map(SupabaseSchoolSpellingResultRow row) => new()
    {
        Id = row.Id,
        ReaderId = row.UserId,
        FamilyId = row.FamilyId,
        UserId = row.UserId,
        BookId = row.BookId,
        SectionIndex = row.SectionIndex,
        TestDate = DateOnly.Parse(row.TestDateRaw, System.Globalization.CultureInfo.InvariantCulture),
        MarksAwarded = row.MarksAwarded,
        MarksTotal = row.MarksTotal,
        PhotoBlobPath = row.PhotoBlobPath,
        PhotoBlobPaths = row.PhotoBlobPaths ?? [],
        EntrySource = Enum.TryParse<SchoolSpellingEntrySource>(row.EntrySource, ignoreCase: true, out var source) ? source : SchoolSpellingEntrySource.Manual,
        AnalysedAt = row.AnalysedAt,
        AnalysisAppVersion = row.AnalysisAppVersion,
        Notes = row.Notes,
        RecordedBy = row.RecordedBy,
        CreatedAt = row.CreatedAt,
    };
}

/// <summary>
/// Row shape of the results table; column names here are the ones the Filter and Order calls above
/// refer to by string.
/// </summary>
[Table("school_spelling_results")]
internal class SupabaseSchoolSpellingResultRow : BaseModel
{
    [PrimaryKey("id", false)] public Guid Id { get; set; }
    [Column("family_id", JsonIgnoreCondition.Never, false, false)] public Guid FamilyId { get; set; }
    [Column("user_id", JsonIgnoreCondition.Never, false, false)] public Guid UserId { get; set; }
    [Column("book_id", JsonIgnoreCondition.Never, false, false)] public Guid BookId { get; set; }
    [Column("section_index", JsonIgnoreCondition.Never, false, false)] public int SectionIndex { get; set; }
    /// <summary>
    /// Kept as text so the date goes over the wire as the yyyy-MM-dd form SaveAsync writes and Map
    /// parses.
    /// </summary>
    [Column("test_date", JsonIgnoreCondition.Never, false, false)] public string TestDateRaw { get; set; } = null!;
    [Column("marks_awarded", JsonIgnoreCondition.Never, false, false)] public decimal MarksAwarded { get; set; }
    [Column("marks_total", JsonIgnoreCondition.Never, false, false)] public decimal MarksTotal { get; set; }
    /// <summary>
    /// Carries the same true, true flags as created_at and updated_at; no code here sets it and Map
    /// never reads it.
    /// </summary>
    [Column("score_pct", JsonIgnoreCondition.Never, true, true)] public double ScorePct { get; set; }
    [Column("photo_blob_path", JsonIgnoreCondition.Never, false, false)] public string? PhotoBlobPath { get; set; }
    /// <summary>
    /// Null in the table stands for no photos; see the mapping in SaveAsync and Map.
    /// </summary>
    [Column("photo_blob_paths", JsonIgnoreCondition.Never, false, false)] public List<string>? PhotoBlobPaths { get; set; }
    [Column("entry_source", JsonIgnoreCondition.Never, false, false)] public string EntrySource { get; set; } = null!;
    [Column("analysed_at", JsonIgnoreCondition.Never, false, false)] public DateTimeOffset? AnalysedAt { get; set; }
    [Column("analysis_app_version", JsonIgnoreCondition.Never, false, false)] public string? AnalysisAppVersion { get; set; }
    [Column("notes", JsonIgnoreCondition.Never, false, false)] public string? Notes { get; set; }
    [Column("recorded_by", JsonIgnoreCondition.Never, false, false)] public Guid? RecordedBy { get; set; }
    [Column("created_at", JsonIgnoreCondition.Never, true, true)] public DateTimeOffset CreatedAt { get; set; }
    [Column("updated_at", JsonIgnoreCondition.Never, true, true)] public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>
/// Row shape of the word table; each row points at its result through result_id and is ordered
/// within it by ordinal.
/// </summary>
[Table("school_spelling_result_words")]
internal class SupabaseSchoolSpellingResultWordRow : BaseModel
{
    [PrimaryKey("id", false)] public Guid Id { get; set; }
    [Column("result_id", JsonIgnoreCondition.Never, false, false)] public Guid ResultId { get; set; }
    [Column("ordinal", JsonIgnoreCondition.Never, false, false)] public int Ordinal { get; set; }
    [Column("word_text", JsonIgnoreCondition.Never, false, false)] public string? WordText { get; set; }
    [Column("is_correct", JsonIgnoreCondition.Never, false, false)] public bool? IsCorrect { get; set; }
    [Column("transcription", JsonIgnoreCondition.Never, false, false)] public string? Transcription { get; set; }
    /// <summary>
    /// Holds the confidence enum name; GetWordsAsync maps unknown text to Low.
    /// </summary>
    [Column("confidence", JsonIgnoreCondition.Never, false, false)] public string Confidence { get; set; } = null!;
    [Column("needs_parent_review", JsonIgnoreCondition.Never, false, false)] public bool NeedsParentReview { get; set; }
    [Column("created_at", JsonIgnoreCondition.Never, true, true)] public DateTimeOffset CreatedAt { get; set; }
}
