using Microsoft.Extensions.Logging;
using Supabase;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.Legal;

namespace AlmeBex.Core.CloudBackend.Legal;

/// <summary>
/// Per-user audit log of pending-document
/// acceptances + declines. One generic service handles both the
/// (User, App) gate and any future bundled-install gate: the
/// document type lives in the row, so adding a new doc type at a
/// future point only requires updating the spec list.
///
/// <para><b>Failure mode</b>: every public method swallows
/// transport errors and returns a safe neutral value (empty list
/// for Get, silent no-op for Accept / Decline). See the matching
/// note on <see cref="LegalAcceptanceService"/> for the rationale.
/// </para>
/// </summary>
public sealed class ConsentAcceptanceService : IConsentAcceptanceService
{
    private readonly Supabase.Client _supabase;
    private readonly IAuthService _auth;
    private readonly ILogger<ConsentAcceptanceService> _log;

    /// <summary>PostgreSQL unique-violation SQLSTATE. Used to detect
    /// the duplicate-PK race during Accept's INSERT path.</summary>
    private const string UniqueViolation = "23505";

    public ConsentAcceptanceService(
        Supabase.Client supabase,
        IAuthService auth,
        ILogger<ConsentAcceptanceService> log)
    {
        _supabase = supabase;
        _auth = auth;
        _log = log;
    }

    /// <summary>
    /// Returns every spec with no matching acceptance row. Returns empty when not signed in, when
    /// there are no specs, or when the query fails. Empty means nothing to prompt, so a failure
    /// looks the same as everything accepted.
    /// </summary>
    public async Task<IReadOnlyList<PendingLegalAcceptance>> GetMyPendingAsync(
        CancellationToken ct = default)
    {
        // Resolve the signed-in user's id once up front.
        if (!_auth.IsAuthenticated) return Array.Empty<PendingLegalAcceptance>();
        // The user must be authenticated and have a parseable id, because rows are filtered on
        // that id.
        if (!Guid.TryParse(_supabase.Auth.CurrentUser?.Id, out var authUserId))
            return Array.Empty<PendingLegalAcceptance>();

        // One batched query: collect every spec's (type, version) pair and
        // ask Postgrest for matching rows in a single IN.
        var specs = ConsentAcceptanceSpec.All.ToList();
        if (specs.Count == 0) return Array.Empty<PendingLegalAcceptance>();

        var keys = specs.Select(s => (s.DocType, s.Version)).ToList();

        try
        {
            // The two IN filters are independent, so any listed doc_type can match with any listed
            // version. With specs (terms, v2) and (privacy, v1), a stored (terms, v1) also comes
            // back. Only exact pairs are counted below.
            var rows = await _supabase
                .From<SupabaseConsentAcceptanceRow>()
                .Select("doc_type, version")
                .Filter("auth_user_id", Supabase.Postgrest.Constants.Operator.Equals, authUserId.ToString())
                .Filter("doc_type", Supabase.Postgrest.Constants.Operator.In, keys.Select(k => k.DocType).ToList())
                .Filter("version", Supabase.Postgrest.Constants.Operator.In, keys.Select(k => k.Version).ToList())
                .Get(ct);

            // Only exact (type, version) pairs count as accepted. A row with a null column is
            // ignored.
            var accepted = new HashSet<(string, string)>();
            if (rows?.Models is not null)
            {
                foreach (var r in rows.Models)
                {
                    if (r.DocType is not null && r.Version is not null)
                        accepted.Add((r.DocType, r.Version));
                }
            }

            // ActivationVersion and LicenseStatus are always null for documents from this service.
            var pending = specs
                .Where(s => !accepted.Contains((s.DocType, s.Version)))
                .Select(s => new PendingLegalAcceptance(
                    DocType: s.DocType,
                    Version: s.Version,
                    DisplayName: s.DisplayName,
                    ArtifactUri: s.ArtifactUri,
                    ActivationVersion: null,
                    LicenseStatus: null))
                .ToArray();
            return pending;
        }
        catch (Exception ex)
        {
            _log.LogWarning(
                ex,
                "GetMyPendingAsync: batched query failed. Falling back to silent assume-accepted list.");
            // Fall back to "assume every doc accepted" rather than
            // re-prompting on every transport blip. Mirrors the legacy
            // LegalAcceptanceService.Get* fallback contract.
            return Array.Empty<PendingLegalAcceptance>();
        }
    }

    /// <summary>
    /// Each document is written independently. A failure on one is logged, and the loop moves on,
    /// so a partial write is possible and is not reported to the caller. Does nothing on an empty
    /// list or with no signed-in user.
    /// </summary>
    public async Task AcceptBatchAsync(
        IReadOnlyList<PendingLegalAcceptance> documents,
        string appVersion,
        string platform,
        CancellationToken ct = default)
    {
        if (documents.Count == 0) return;
        if (!_auth.IsAuthenticated) return;
        if (!Guid.TryParse(_supabase.Auth.CurrentUser?.Id, out var authUserId))
            return;

        // Check-then-insert: the SELECT skips documents that already have a row. The 23505 catch
        // covers a row written between the check and the insert.
        foreach (var doc in documents)
        {
            try
            {
                // Lowercase columns match the Supabase schema convention.
                var existing = await _supabase
                    .From<SupabaseConsentAcceptanceRow>()
                    .Filter("auth_user_id", Supabase.Postgrest.Constants.Operator.Equals, authUserId.ToString())
                    .Filter("doc_type", Supabase.Postgrest.Constants.Operator.Equals, doc.DocType)
                    .Filter("version", Supabase.Postgrest.Constants.Operator.Equals, doc.Version)
                    .Select("doc_type, version")
                    .Get(ct);

                if (existing?.Models is { Count: > 0 })
                    continue;

                try
                {
                    // The user agent is built from the caller's values, for example
                    // "platform=windows;appVersion=1.2.3".
                    SupabaseConsentAcceptanceRow row = SupabaseConsentAcceptanceRow.NewForInsert(
                        authUserId: authUserId,
                        docType: doc.DocType,
                        version: doc.Version,
                        userAgent: $"platform={platform};appVersion={appVersion}",
                        sourceApp: AlmeBex.Licensing.Contracts.SourceApps.AlmeBexApp);
                    // A duplicate is recognised by the SQLSTATE text appearing in the error body,
                    // not by the HTTP status.
                    await _supabase.From<SupabaseConsentAcceptanceRow>().Insert(row);
                    _log.LogInformation(
                        "Recorded legal acceptance: authUserId={AuthUserId} docType={DocType} version={Version}",
                        authUserId, doc.DocType, doc.Version);
                }
                catch (Supabase.Postgrest.Exceptions.PostgrestException ex)
                    when (ex.Content?.Contains(UniqueViolation) == true)
                {
                    // Already inserted via another path (most likely
                    // the consent edge fn's flush of
                    // almebex_consent_acceptances_pending). Idempotent
                    // path: treat as success.
                    _log.LogInformation(
                        "Consent acceptance already present (race): authUserId={AuthUserId} docType={DocType} version={Version}",
                        authUserId, doc.DocType, doc.Version);
                }
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex,
                    "AcceptBatchAsync failed for {DocType}/{Version}",
                    doc.DocType, doc.Version);
            }
        }
    }

    /// <summary>
    /// Same rules as AcceptBatchAsync, but rows go to a separate decline table. Neither method
    /// deletes the other's rows, so a user can hold both an acceptance and a decline for one
    /// document.
    /// </summary>
    public async Task DeclineBatchAsync(
        IReadOnlyList<PendingLegalAcceptance> documents,
        string appVersion,
        string platform,
        CancellationToken ct = default)
    {
        if (documents.Count == 0) return;
        if (!_auth.IsAuthenticated) return;
        if (!Guid.TryParse(_supabase.Auth.CurrentUser?.Id, out var authUserId))
            return;

        foreach (var doc in documents)
        {
            try
            {
                // Lowercase columns match the Supabase schema convention.
                var existing = await _supabase
                    .From<SupabaseLegalDeclineRow>()
                    .Filter("auth_user_id", Supabase.Postgrest.Constants.Operator.Equals, authUserId.ToString())
                    .Filter("doc_type", Supabase.Postgrest.Constants.Operator.Equals, doc.DocType)
                    .Filter("version", Supabase.Postgrest.Constants.Operator.Equals, doc.Version)
                    .Select("doc_type, version")
                    .Get(ct);

                if (existing?.Models is { Count: > 0 })
                    continue;

                try
                {
                    SupabaseLegalDeclineRow row = SupabaseLegalDeclineRow.NewForInsert(
                        authUserId: authUserId,
                        docType: doc.DocType,
                        version: doc.Version,
                        userAgent: $"platform={platform};appVersion={appVersion}",
                        sourceApp: AlmeBex.Licensing.Contracts.SourceApps.AlmeBexApp);
                    // A fresh decline is not logged at info level. Only the duplicate case is.
                    await _supabase.From<SupabaseLegalDeclineRow>().Insert(row);
                }
                catch (Supabase.Postgrest.Exceptions.PostgrestException ex)
                    when (ex.Content?.Contains(UniqueViolation) == true)
                {
                    _log.LogInformation(
                        "Decline row already present (race): authUserId={AuthUserId} docType={DocType} version={Version}",
                        authUserId, doc.DocType, doc.Version);
                }
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex,
                    "DeclineBatchAsync failed for {DocType}/{Version}",
                    doc.DocType, doc.Version);
            }
        }
    }
}
