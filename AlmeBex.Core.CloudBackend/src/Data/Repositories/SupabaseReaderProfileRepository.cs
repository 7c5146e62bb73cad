namespace AlmeBex.Core.CloudBackend.Data.Repositories;

using System.Globalization;
using Microsoft.Extensions.Logging;
using Supabase.Postgrest;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using Supabase.Postgrest.Responses;
using SupabaseClient = Supabase.Client;
using AlmeBex.Core.CloudBackend.Data;
using AlmeBex.Core.CloudBackend.Models;

/// <summary>
/// Supabase implementation of <see cref="IReaderProfileRepository"/>.
///
/// Reads come from these tables in the public schema:
///   - <c>reader_profiles</c> — per-learner per-language profile
///   - <c>users</c> (by id) — per-user birth date, composition and prompt languages,
///     school level + year-start month
///
/// Writes go through server-side RPCs.
///
/// All operations are fail-open: read failures return safe defaults
/// (empty profile / null values); write failures log but do not throw.
/// </summary>
public sealed partial class SupabaseReaderProfileRepository : IReaderProfileRepository
{
    private readonly SupabaseClient _supabase;
    private readonly ILogger<SupabaseReaderProfileRepository> _logger;

    public SupabaseReaderProfileRepository(SupabaseClient supabase, ILogger<SupabaseReaderProfileRepository> logger)
    {
        _supabase = supabase ?? throw new ArgumentNullException(nameof(supabase));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>Fetch per-(user,language) profile. Empty profile when no row exists.</summary>
    public async Task<ReaderProfile?> GetAsync(Guid userId, string? language = null, CancellationToken ct = default)
    {
        // Callers that must tell a missing row from a failed read should call
        // LookupAsync instead. This overload drops that distinction.
        var lookup = await LookupAsync(userId, language, ct);
        return lookup.Profile;
    }

    /// <summary>
    /// Network-capable profile lookup. Distinguishes a server-confirmed absence
    /// from a transport/decoding failure so the caller can choose whether a
    /// local cache is safe to promote to cloud.
    /// </summary>
    public async Task<ReaderProfileLookup> LookupAsync(
        Guid userId,
        string? language = null,
        CancellationToken ct = default)
    {
        // Every exception ends as Unavailable rather than propagating, including cancellation
        // raised through ct.
        try
        {
            var response = await _supabase
                .From<SupabaseReaderProfileRow>()
                .Filter("user_id", Constants.Operator.Equals, userId.ToString())
                .Filter("language", Constants.Operator.Equals, language)
                .Get(ct);

            // Only the first row matching both user_id and language is used. A null response or
            // null model list counts as Missing, not Unavailable.
            var row = response?.Models?.FirstOrDefault();
            return row is null
                ? ReaderProfileLookup.Missing
                : ReaderProfileLookup.Present(MapToReaderProfile(row));
        }
        catch (Exception ex)
        {
            // The log uses the GetAsync name, which reaches this method.
            _logger.LogWarning(ex, "SupabaseReaderProfileRepository.GetAsync: failed user={UserId} language={Language}",
                userId, language);
            return ReaderProfileLookup.Unavailable;
        }
    }

    /// <summary>
    /// Upsert the per-language profile together with the survey version it
    /// was answered under. Failures are logged and swallowed.
    /// </summary>
    public async Task SaveAsync(ReaderProfile profile, int surveyVersion, CancellationToken ct = default)
    {
        try
        {
            // Cancellation is checked only here because the Rpc call below is not given ct. A
            // cancellation seen here is caught and logged like any other failure.
            ct.ThrowIfCancellationRequested();
            var parameters = new Dictionary<string, object?>
            {
                ["p_language"] = profile.Language,
                ["p_home_chinese"] = profile.HomeChinese,
                ["p_outside_chinese"] = profile.OutsideChinese,
                ["p_leisure_reading_chinese"] = profile.LeisureReadingChinese,
                ["p_media_chinese"] = profile.MediaChinese,
                ["p_consented_by"] = profile.ConsentedBy,
                ["p_consented_at"] = profile.ConsentedAt,
                ["p_survey_version"] = surveyVersion,
                ["p_user_id"] = profile.UserId
            };

            // Nothing the RPC returns is used.
            await _supabase.Rpc("cloud_upsert_reader_profile", parameters);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "SupabaseReaderProfileRepository.SaveAsync failed ({Language}, survey {SurveyVersion})",
                profile.Language, surveyVersion);
        }
    }

    /// <summary>Delete the per-(user,language) profile row.</summary>
    public async Task DeleteAsync(Guid userId, string? language = null, CancellationToken ct = default)
    {
        await _supabase
            .From<SupabaseReaderProfileRow>()
            .Filter("user_id", Constants.Operator.Equals, userId.ToString())
            .Filter("language", Constants.Operator.Equals, language)
            .Delete(cancellationToken: ct);
    }

    /// <summary>
    /// Read the saved student birth month. Returns null when unset or on read failure.
    /// Single KV row; understands both <c>yyyy-MM-dd</c> and <c>yyyy-MM</c> wire formats.
    /// </summary>
    public async Task<DateOnly?> GetBirthDateAsync(Guid userId, CancellationToken ct = default)
    {
        try
        {
            var response = await _supabase
                .From<SupabaseUserBirthDateRow>()
                .Filter("id", Constants.Operator.Equals, userId.ToString())
                .Limit(1)
                .Get(ct);

            var row = response?.Models?.FirstOrDefault();
            // A missing row and a failed read both give null, so callers cannot tell them apart.
            if (row is null) return null;

            // PostgreSQL `date` columns serialize as `yyyy-MM-dd` over the wire. The
            // app's intended semantic is "year + month" — normalize to day-1 on read
            // so lookups across modules with different `::date` cast formats agree.
            var wire = row.BirthDateRaw?.Trim();
            if (string.IsNullOrEmpty(wire)) return null;
            // A full date is folded to day 1, so "2015-07-23" becomes 2015-07-01.
            if (DateOnly.TryParseExact(wire, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var exactParsed))
            {
                return new DateOnly(exactParsed.Year, exactParsed.Month, 1);
            }
            // Month-only text already parses with day 1, so "2015-07" gives 2015-07-01.
            if (DateOnly.TryParseExact(wire, "yyyy-MM", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var monthParsed))
            {
                return monthParsed;
            }
            // As a last resort, any other invariant-culture date form is accepted and folded to
            // day 1. Unparseable text yields null without a log entry.
            return DateOnly.TryParse(wire, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
                ? new DateOnly(parsed.Year, parsed.Month, 1)
                : null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "SupabaseReaderProfileRepository.GetBirthDateAsync failed user={UserId}", userId);
            return null;
        }
    }

    /// <summary>
    /// Save the birth month for <paramref name="userId"/>, normalized to
    /// the first day of the month.
    /// </summary>
    public async Task SetBirthDateAsync(Guid userId, DateOnly birthDate, CancellationToken ct = default)
    {
        try
        {
            // Cancellation is checked here because Rpc is not passed ct.
            ct.ThrowIfCancellationRequested();
            var parameters = new Dictionary<string, object?>
            {
                // Store the day-1 normalization as PostgreSQL `date` literal.
                ["p_birth_date"] = new DateOnly(birthDate.Year, birthDate.Month, 1)
                    .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ["p_user_id"] = userId
            };

            await _supabase.Rpc("cloud_upsert_birth_date", parameters);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "SupabaseReaderProfileRepository.SetBirthDateAsync failed user={UserId}", userId);
        }
    }

    /// <summary>
    /// Fetch the saved at-home composition language for a user.
    /// Returns null when the user has not yet configured the setting or
    /// on read failure.
    /// </summary>
    public async Task<string?> GetCompositionLanguageAsync(Guid userId, CancellationToken ct = default)
    {
        try
        {
            var response = await _supabase
                .From<SupabaseUserCompositionLanguageRow>()
                .Filter("id", Constants.Operator.Equals, userId.ToString())
                .Limit(1)
                .Get(ct);

            // A row whose composition_language is null reads the same as no row.
            return response?.Models?.FirstOrDefault()?.CompositionLanguage;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "SupabaseReaderProfileRepository.GetCompositionLanguageAsync failed user={UserId}", userId);
            return null;
        }
    }

    /// <summary>
    /// Save the at-home composition language for <paramref name="userId"/>.
    /// </summary>
    public async Task SetCompositionLanguageAsync(Guid userId, string language, CancellationToken ct = default)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            var parameters = new Dictionary<string, object?>
            {
                ["p_composition_language"] = language
            };

            // The language is passed as given, with no trimming or validation here.
            await _supabase.Rpc("cloud_upsert_composition_language", parameters);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "SupabaseReaderProfileRepository.SetCompositionLanguageAsync failed user={UserId}", userId);
        }
    }

    /// <summary>
    /// Fetch the saved graded-prompt language for a user.
    /// Returns null when unset or on read failure.
    /// </summary>
    public async Task<string?> GetCompositionPromptLanguageAsync(Guid userId, CancellationToken ct = default)
    {
        try
        {
            var response = await _supabase
                .From<SupabaseUserCompositionPromptLanguageRow>()
                .Filter("id", Constants.Operator.Equals, userId.ToString())
                .Limit(1)
                .Get(ct);

            // A null column value and an absent row both return null.
            return response?.Models?.FirstOrDefault()?.CompositionPromptLanguage;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "SupabaseReaderProfileRepository.GetCompositionPromptLanguageAsync failed user={UserId}", userId);
            return null;
        }
    }

    /// <summary>
    /// Save the graded-prompt language for <paramref name="userId"/>.
    /// </summary>
    public async Task SetCompositionPromptLanguageAsync(Guid userId, string language, CancellationToken ct = default)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            var parameters = new Dictionary<string, object?>
            {
                ["p_composition_prompt_language"] = language
            };

            await _supabase.Rpc("cloud_upsert_composition_prompt_language", parameters);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "SupabaseReaderProfileRepository.SetCompositionPromptLanguageAsync failed user={UserId}", userId);
        }
    }

    /// <summary>
    /// Returns (null, null) both when no row exists and on read failure. An existing row may still
    /// carry a null start month beside a set level.
    /// </summary>
    public async Task<(string? schoolLevel, int? schoolYearStartMonth)> GetCurrentSchoolLevelAsync(
        Guid userId, CancellationToken ct = default)
    {
        try
        {
            var response = await _supabase
                .From<SupabaseUserSchoolLevelRow>()
                .Filter("id", Constants.Operator.Equals, userId.ToString())
                .Limit(1)
                .Get(ct);

            var row = response?.Models?.FirstOrDefault();
            return row is null ? (null, null) : (row.CurrentSchoolLevel, row.SchoolYearStartMonth);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "SupabaseReaderProfileRepository.GetCurrentSchoolLevelAsync failed user={UserId}", userId);
            return (null, null);
        }
    }

    /// <summary>
    /// A null schoolYearStartMonth is sent as null. Its range is not checked here.
    /// </summary>
    public async Task SetCurrentSchoolLevelAsync(Guid userId, string schoolLevel, int? schoolYearStartMonth,
        CancellationToken ct = default)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            var parameters = new Dictionary<string, object?>
            {
                ["p_school_level"] = schoolLevel,
                ["p_school_year_start_month"] = schoolYearStartMonth,
                ["p_user_id"] = userId
            };
            await _supabase.Rpc("cloud_upsert_school_level", parameters);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "SupabaseReaderProfileRepository.SetCurrentSchoolLevelAsync failed user={UserId}", userId);
        }
    }

    private static ReaderProfile MapToReaderProfile(SupabaseReaderProfileRow row) => new()
    {
        UserId = row.UserId,
        Language = row.Language,
        HomeChinese = row.HomeChinese,
        OutsideChinese = row.OutsideChinese,
        LeisureReadingChinese = row.LeisureReadingChinese,
        MediaChinese = row.MediaChinese,
        ConsentedBy = row.ConsentedBy,
        ConsentedAt = row.ConsentedAt,
        CreatedAt = row.CreatedAt,
        UpdatedAt = row.UpdatedAt,
    };
}
