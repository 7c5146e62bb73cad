/*
 * Lists and saves a reader's per-language settings in Supabase, mapping between
 * ReaderLanguageProfile and its row type. GetForUserAsync fetches every row for one user and maps
 * each one through MapReaderLanguageProfile. UpsertAsync builds a row from the caller's profile
 * and writes it without reading anything back. Both methods log a failure and rethrow it as
 * DataException carrying the original exception.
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
/// Supabase implementation of <see cref="IReaderLanguageProfileRepository"/>.
///
/// Backed by the <c>reader_language_profiles</c> table. One row per
/// (user_id, language_code) tuple.
/// </summary>
public sealed partial class SupabaseReaderLanguageProfileRepository : IReaderLanguageProfileRepository
{
    private readonly SupabaseClient _supabase;
    private readonly ILogger<SupabaseReaderLanguageProfileRepository> _logger;

    /// <summary>
    /// Both dependencies are required, and a null for either throws ArgumentNullException.
    /// </summary>
    public SupabaseReaderLanguageProfileRepository(SupabaseClient supabase, ILogger<SupabaseReaderLanguageProfileRepository> logger)
    {
        _supabase = supabase ?? throw new ArgumentNullException(nameof(supabase));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<IReadOnlyList<ReaderLanguageProfile>> GetForUserAsync(
        Guid userId,
        CancellationToken ct = default)
    {
        try
        {
            // Filters only on user, so profiles for all languages come back with no ordering
            // applied. A user with no rows yields an empty list.
            var response = await _supabase
                .From<SupabaseReaderLanguageProfileRow>()
                .Filter("user_id", Constants.Operator.Equals, userId.ToString())
                .Get(ct);

            return response.Models.Select(MapReaderLanguageProfile).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "SupabaseReaderLanguageProfileRepository.ListReaderLanguageProfilesAsync failed user={UserId}", userId);
            throw new DataException($"Failed to list reader-language profiles for user {userId}.", ex);
        }
    }

    /// <summary>
    /// A null profile throws ArgumentNullException before the try, so that case is not wrapped in
    /// DataException.
    /// </summary>
    public async Task UpsertAsync(
        ReaderLanguageProfile profile,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(profile);

        try
        {
            // UpdatedAt is always the client's UTC now: newer wins per (reader, language).
            var row = new SupabaseReaderLanguageProfileRow
            {
                UserId = profile.UserId,
                Language = profile.Language,
                TuitionIndividualHours = profile.TuitionIndividualHours,
                TuitionGroupHours = profile.TuitionGroupHours,
                CourseLevel = profile.CourseLevel,
                MoeStream = profile.MoeStream,
                MoeEdition = profile.MoeEdition,
                UpdatedAt = DateTimeOffset.UtcNow,
            };

            // Minimal return means no row comes back, so the stored CreatedAt and UpdatedAt are
            // seen only through GetForUserAsync. The row sets no CreatedAt, and whatever CreatedAt
            // or UpdatedAt the caller's profile holds is not sent.
            await _supabase
                .From<SupabaseReaderLanguageProfileRow>()
                .Upsert(row, new QueryOptions { Returning = QueryOptions.ReturnType.Minimal }, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "SupabaseReaderLanguageProfileRepository.UpsertReaderLanguageProfileAsync failed user={UserId} lang={Language}",
                profile.UserId, profile.Language);
            // Cancellation and server errors both end up here, where they are logged and rethrown.
            throw new DataException(
                $"Failed to upsert reader-language profile for user {profile.UserId}, language {profile.Language}.",
                ex);
        }
    }

    /// <summary>
    /// Copies fields one to one, so CreatedAt and UpdatedAt reflect the stored row rather than the
    /// values on any profile passed to UpsertAsync.
    /// </summary>
    private static ReaderLanguageProfile MapReaderLanguageProfile(SupabaseReaderLanguageProfileRow row) => new()
    {
        UserId = row.UserId,
        Language = row.Language,
        TuitionIndividualHours = row.TuitionIndividualHours,
        TuitionGroupHours = row.TuitionGroupHours,
        CourseLevel = row.CourseLevel,
        MoeStream = row.MoeStream,
        MoeEdition = row.MoeEdition,
        CreatedAt = row.CreatedAt,
        UpdatedAt = row.UpdatedAt,
    };
}
