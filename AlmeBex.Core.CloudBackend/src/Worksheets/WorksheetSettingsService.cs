/*
 * Reads and writes the worksheet help style in the family_settings row keyed by the signed-in
 * user's id, and keeps the last known style in memory. GetHelpStyleAsync returns that cached value
 * unless asked to refresh. It falls back to the cache, then to Advanced, when no one is signed in
 * or the read fails. SaveHelpStyleAsync loads the existing row, sets the column, upserts the row
 * and only then updates the cache.
 */
using Microsoft.Extensions.Logging;
using Supabase;
using Supabase.Postgrest;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Worksheets;

/// <summary>
/// Cloud worksheet help-style — the single place both the tutor's phrasing
/// and the Settings toggle go through (one Postgres column
/// <c>family_settings.worksheet_help_style</c>).
/// </summary>
public sealed class WorksheetSettingsService : IWorksheetSettingsService
{
    private readonly Client _supabase;
    private readonly IAuthService _auth;
    private readonly ILogger<WorksheetSettingsService> _logger;
    /// <summary>
    /// Null until a read or save succeeds; signing out does not clear it.
    /// </summary>
    private WorksheetHelpStyle? _cached;

    public WorksheetSettingsService(Client supabase, IAuthService auth, ILogger<WorksheetSettingsService> logger)
    {
        _supabase = supabase;
        _auth = auth;
        _logger = logger;
    }

    public async Task<WorksheetHelpStyle> GetHelpStyleAsync(bool refresh, CancellationToken ct = default)
    {
        if (!refresh && _cached.HasValue) return _cached.Value;

        var uid = _auth.Uid;
        // Signed out: answer from the cache or Advanced without touching the cache.
        if (uid is null)
            return _cached ?? WorksheetHelpStyle.Advanced;

        try
        {
            // A repository is built per call so that its query carries this call's cancellation
            // token.
            var row = await new SupabaseFamilySettingsRepository(_supabase.From<SupabaseFamilySettingsRow>().CancellableFor(ct))
                .GetByFamilyIdAsync(uid.Value);
            var raw = row?.WorksheetHelpStyle;
            // Anything but an exact "beginner" maps to Advanced, including a missing row, a null
            // column or "Beginner" in another case.
            var style = string.Equals(raw, "beginner", StringComparison.Ordinal)
                ? WorksheetHelpStyle.Beginner
                : WorksheetHelpStyle.Advanced;
            _cached = style;
            return style;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation still propagates; other failures are logged and answered without
            // overwriting the cache.
            _logger.LogWarning(ex, "WorksheetSettingsService: GetHelpStyle failed");
            return _cached ?? WorksheetHelpStyle.Advanced;
        }
    }

    public async Task SaveHelpStyleAsync(WorksheetHelpStyle style, CancellationToken ct = default)
    {
        // Unlike the read, saving while signed out throws.
        var uid = _auth.Uid ?? throw new InvalidOperationException("Not signed in");

        // The existing row is read first so the upsert writes its other columns back as they were;
        // with no row, a new one holding only FamilyId is written.
        var row = await new SupabaseFamilySettingsRepository(_supabase.From<SupabaseFamilySettingsRow>().CancellableFor(ct))
            .GetByFamilyIdAsync(uid)
            ?? new SupabaseFamilySettingsRow { FamilyId = uid };
        var value = style == WorksheetHelpStyle.Beginner ? "beginner" : "advanced";
        row.WorksheetHelpStyle = value;

        // Upsert lets the same call create the first row or overwrite an existing one, and Minimal
        // asks for no row in the response.
        await _supabase.From<SupabaseFamilySettingsRow>().Insert(row, new QueryOptions
        {
            Upsert = true,
            Returning = QueryOptions.ReturnType.Minimal,
        }, ct);

        // Set only after the upsert completes, so a failed save leaves the previous cached style.
        _cached = style;
    }
}
