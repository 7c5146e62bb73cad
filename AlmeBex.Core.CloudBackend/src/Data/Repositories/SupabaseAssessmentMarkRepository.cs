/*
 * Stores and reads assessment marks in a Supabase table, converting between AssessmentMark and its
 * row type, whose date fields travel as invariant "yyyy-MM-dd" strings. Writes go through
 * UpsertAssessmentMarkAsync, which AddAsync reuses only when no row exists yet for the key. Reads
 * filter either by month and language or by user, and every read maps rows back through
 * MapAssessmentMark. KeyQuery builds the (user, language, month) filter that AddAsync and
 * DeleteAsync finish with Get or Delete.
 */
namespace AlmeBex.Core.CloudBackend.Data.Repositories;

using System.Globalization;
using Microsoft.Extensions.Logging;
using Supabase.Postgrest;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using Supabase.Postgrest.Responses;
using System.Data;
using SupabaseClient = Supabase.Client;
using AlmeBex.Core.CloudBackend.Data;
using AlmeBex.Core.CloudBackend.Models;

/// <summary>
/// Supabase implementation of <see cref="IAssessmentMarkRepository"/>.
///
/// Backed by the <c>assessment_marks</c> table. One row per
/// (user, report_month). Unconditional write — no "isDirty" gate.
/// </summary>
public sealed partial class SupabaseAssessmentMarkRepository : IAssessmentMarkRepository
{
    private readonly SupabaseClient _supabase;
    private readonly ILogger<SupabaseAssessmentMarkRepository> _logger;

    /// <summary>
    /// Both dependencies are required, and a null for either throws ArgumentNullException at
    /// construction.
    /// </summary>
    public SupabaseAssessmentMarkRepository(SupabaseClient supabase, ILogger<SupabaseAssessmentMarkRepository> logger)
    {
        _supabase = supabase ?? throw new ArgumentNullException(nameof(supabase));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Sends the whole mark as one row and asks the server to return it, so the result carries
    /// server-side values such as Revision. If the response holds no row, the caller's own mark
    /// object is returned instead. A null mark throws before the try, so that case is not wrapped
    /// in DataException.
    /// </summary>
    public async Task<AssessmentMark> UpsertAssessmentMarkAsync(
        AssessmentMark mark,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(mark);

        try
        {
            // A CreatedAt left at its default value is replaced with the current UTC time, so a
            // new mark gets a timestamp while one read back earlier keeps its stored time.
            // RecordedByName and Revision are not copied into the row.
            var row = new SupabaseAssessmentMarkRow
            {
                Id = mark.Id,
                UserId = mark.UserId,
                Language = mark.Language,
                TermLabel = mark.TermLabel,
                TermDateRaw = mark.TermDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ReportMonthRaw = mark.ReportMonth.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                CourseLevel = mark.CourseLevel,
                SchoolLevel = mark.SchoolLevel,
                Mark = mark.Mark,
                MarkMax = mark.MarkMax,
                IsBaseline = mark.IsBaseline,
                RecordedBy = mark.RecordedBy,
                ChangeReason = mark.ChangeReason,
                CreatedAt = mark.CreatedAt == default ? DateTimeOffset.UtcNow : mark.CreatedAt,
            };

            var response = await _supabase
                .From<SupabaseAssessmentMarkRow>()
                .Upsert(row, new QueryOptions { Returning = QueryOptions.ReturnType.Representation }, ct);

            // Prefer server-returned row; fall back to the caller's value.
            var returned = response.Models.FirstOrDefault();
            return returned is null ? mark : MapAssessmentMark(returned);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "SupabaseAssessmentMarkRepository.UpsertAssessmentMarkAsync failed user={UserId} month={Month}",
                mark.UserId, mark.ReportMonth);
            // Any failure, including cancellation, is logged and then rethrown as DataException
            // with the original as its inner exception.
            throw new DataException(
                $"Failed to upsert assessment mark for user {mark.UserId}, month {mark.ReportMonth}.", ex);
        }
    }

    public async Task<IReadOnlyList<AssessmentMark>> GetAssessmentMarksByMonthAsync(
        string language,
        DateOnly reportMonth,
        CancellationToken ct = default)
    {
        try
        {
            // Both filters need an exact match, and the month is formatted the same way the upsert
            // stores it, so a DateOnly whose day differs from the stored one finds nothing. No
            // ordering is applied, and no matches give an empty list.
            var response = await _supabase
                .From<SupabaseAssessmentMarkRow>()
                .Filter("report_month", Constants.Operator.Equals, reportMonth.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
                .Filter("language", Constants.Operator.Equals, language)
                .Get(ct);

            return response.Models.Select(MapAssessmentMark).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "SupabaseAssessmentMarkRepository.GetAssessmentMarksByMonthAsync failed lang={Language} month={Month}",
                language, reportMonth);
            throw new DataException(
                $"Failed to fetch assessment marks for month {reportMonth}.", ex);
        }
    }

    public async Task<IReadOnlyList<AssessmentMark>> GetForUserAsync(
        Guid userId,
        CancellationToken ct = default)
    {
        try
        {
            // Returns marks in every language for the user, newest report month first.
            var response = await _supabase
                .From<SupabaseAssessmentMarkRow>()
                .Filter("user_id", Constants.Operator.Equals, userId.ToString())
                .Order("report_month", Constants.Ordering.Descending)
                .Get(ct);

            return response.Models.Select(MapAssessmentMark).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "SupabaseAssessmentMarkRepository.ListAssessmentMarksByUserAsync failed user={UserId}", userId);
            throw new DataException(
                $"Failed to list assessment marks for user {userId}.", ex);
        }
    }

    /// <summary>First wins: an existing mark for the same (user, language, month) is returned unchanged.</summary>
    public async Task<AssessmentMark> AddAsync(AssessmentMark mark, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(mark);
        // Looks up the exact (user, language, month) key, and errors from this lookup are neither
        // logged nor wrapped here.
        var existing = await KeyQuery(mark.UserId, mark.Language, mark.ReportMonth).Get(ct);
        return existing.Models.FirstOrDefault() is { } first
            ? MapAssessmentMark(first)
            : await UpsertAssessmentMarkAsync(mark, ct);
    }

    /// <summary>
    /// Removes whatever rows match all three key values, and failures reach the caller unwrapped.
    /// </summary>
    public async Task DeleteAsync(Guid userId, string language, DateOnly reportMonth, CancellationToken ct = default) =>
        await KeyQuery(userId, language, reportMonth).Delete(cancellationToken: ct);

    /// <summary>
    /// Returns an unfinished query so that each caller adds its own terminal Get or Delete. The
    /// month is formatted in the same invariant way as on the write path, so the equality filter
    /// matches.
    /// </summary>
    private Supabase.Postgrest.Interfaces.IPostgrestTable<SupabaseAssessmentMarkRow> KeyQuery(
        Guid userId, string language, DateOnly reportMonth) =>
        _supabase.From<SupabaseAssessmentMarkRow>()
            .Filter("user_id", Constants.Operator.Equals, userId.ToString())
            .Filter("language", Constants.Operator.Equals, language)
            .Filter("report_month", Constants.Operator.Equals, reportMonth.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

    /// <summary>
    /// A date that fails to parse becomes default(DateOnly) rather than throwing, and a null
    /// RecordedByName becomes an empty string.
    /// </summary>
    private static AssessmentMark MapAssessmentMark(SupabaseAssessmentMarkRow row) => new()
    {
        Id = row.Id,
        UserId = row.UserId,
        Language = row.Language,
        TermLabel = row.TermLabel,
        TermDate = DateOnly.TryParse(row.TermDateRaw, CultureInfo.InvariantCulture, out var termDate) ? termDate : default,
        ReportMonth = DateOnly.TryParse(row.ReportMonthRaw, CultureInfo.InvariantCulture, out var month) ? month : default,
        CourseLevel = row.CourseLevel,
        SchoolLevel = row.SchoolLevel,
        Mark = row.Mark,
        MarkMax = row.MarkMax,
        IsBaseline = row.IsBaseline,
        RecordedBy = row.RecordedBy,
        RecordedByName = row.RecordedByName ?? "",
        ChangeReason = row.ChangeReason,
        CreatedAt = row.CreatedAt,
        Revision = row.Revision,
    };
}
