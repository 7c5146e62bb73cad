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
/// Supabase implementation of <see cref="IReaderLanguageProfileRepository"/>.
///
/// Backed by the <c>reader_language_profiles</c> table. One row per
/// (user_id, language_code) tuple.
/// </summary>
public sealed partial class SupabaseReaderLanguageProfileRepository : IReaderLanguageProfileRepository
{
    private readonly SupabaseClient _supabase;
    private readonly ILogger<SupabaseReaderLanguageProfileRepository> _logger;

    public SupabaseReaderLanguageProfileRepository(SupabaseClient supabase, ILogger<SupabaseReaderLanguageProfileRepository> logger)
    {
        _supabase = supabase ?? throw new ArgumentNullException(nameof(supabase));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Failures, cancellation included, are logged and rethrown as DataException. An empty list
    /// means the user has no rows.
    /// </summary>
    public async Task<IReadOnlyList<ReaderLanguageProfile>> ListReaderLanguageProfilesAsync(
        Guid userId,
        CancellationToken ct = default)
    {
        try
        {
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

    public async Task UpsertReaderLanguageProfileAsync(
        ReaderLanguageProfile profile,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(profile);

        try
        {
            // BirthDate is sent as a yyyy-MM-dd string, or null when unset. Unlike
            // SetBirthDateAsync, it is not folded to day 1 here, so 2015-07-23 stays "2015-07-23".
            var row = new SupabaseReaderLanguageProfileRow
            {
                UserId = profile.UserId,
                LanguageCode = profile.LanguageCode,
                TargetLanguage = profile.TargetLanguage,
                SchoolLevel = profile.SchoolLevel,
                SchoolYearStartMonth = profile.SchoolYearStartMonth,
                BirthDate = profile.BirthDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            };

            // With Minimal, nothing is read back, so any values the database changes on write are
            // not seen by the caller.
            await _supabase
                .From<SupabaseReaderLanguageProfileRow>()
                .Upsert(row, new QueryOptions { Returning = QueryOptions.ReturnType.Minimal }, ct);
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, surfaces to the caller as DataException.
            _logger.LogError(ex,
                "SupabaseReaderLanguageProfileRepository.UpsertReaderLanguageProfileAsync failed user={UserId} lang={Language}",
                profile.UserId, profile.LanguageCode);
            throw new DataException(
                $"Failed to upsert reader-language profile for user {profile.UserId}, language {profile.LanguageCode}.",
                ex);
        }
    }
}
