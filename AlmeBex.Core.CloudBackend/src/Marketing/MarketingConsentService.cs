using Microsoft.Extensions.Logging;
using Supabase;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Licensing.Contracts;

namespace AlmeBex.Core.CloudBackend.Marketing;

/// <summary>
/// Single client for the 1-row-per-user <c>marketing_consent</c>
/// table. Backs the settings toggle, the post-sign-up dialog re-entry, the
/// post-cancel dialog, and the lazy "nobody's-seen-this-row" bootstrap.
///
/// <para><see cref="GetAsync"/> uses an INSERT-then-SELECT pattern: try an
/// unconditional INSERT with <c>consent=false</c>; if a row already exists the
/// primary-key uniqueness rejects it and we fall through to the SELECT. This
/// keeps the method safe to call from any client state (sign-up dialog
/// re-entry where the row may already exist, post-sign-out flow, fresh profile)
/// without a separate "row exists" RPC.</para>
/// </summary>
public sealed partial class MarketingConsentService(
    Supabase.Client supabase,
    IAuthService auth,
    ILogger<MarketingConsentService> logger) : IMarketingConsentService
{
    /// <summary>Sentinel returned when we genuinely can't determine state.</summary>
    private static readonly MarketingConsentState Unknown =
        new(null, null, null, null, null);

    /// <summary>
    /// Returns Unknown (all fields null) in several cases: no signed-in user, a user id that is not
    /// a GUID, a bootstrap failure other than 409, or a failed or empty SELECT. Callers cannot tell
    /// these cases apart.
    /// </summary>
    public async Task<MarketingConsentState> GetAsync(CancellationToken ct = default)
    {
        var session = supabase.Auth.CurrentSession;
        if (session?.User?.Id is null || !Guid.TryParse(session.User.Id, out var authUserId))
            return Unknown;

        // INSERT-then-SELECT. The goal of the INSERT is exclusively
        // "make sure a row exists for this user"; the actual consent value
        // is whatever the table currently says. A uniqueness violation
        // (row already exists) is ignored below.
        try
        {
            // The bootstrap row starts with consent=false. Once it exists, a user who never chose
            // reads as not consenting rather than Unknown.
            var bootstrap = MarketingConsentRow.NewForBootstrap(authUserId, consent: false);
            await supabase.From<MarketingConsentRow>().Insert(bootstrap);
        }
        catch (Supabase.Postgrest.Exceptions.PostgrestException pex) when (pex.StatusCode == 409)
        {
            // StatusCode is the HTTP status from the response. 409 Conflict is
            // the well-known status for primary-key violations, which is what
            // we expect on every call after the first. We don't log this —
            // it's expected and noisy at high sign-in cadence.
        }
        catch (Exception ex)
        {
            // Anything that isn't a uniqueness violation is a real failure.
            // Log + return Unknown so the UI doesn't get stuck on a row we
            // couldn't reach.
            logger.LogWarning(ex, "marketing_consent bootstrap failed; returning Unknown");
            return Unknown;
        }

        // This runs both after a fresh insert and after a 409. In both cases the stored row wins,
        // so the bootstrap never overwrites an existing true.
        try
        {
            var response = await supabase.From<MarketingConsentRow>()
                .Where(r => r.AuthUserId == authUserId)
                .Single(cancellationToken: ct);
            if (response is null) return Unknown;
            return new MarketingConsentState(
                Consent: response.Consent,
                ConsentAt: response.ConsentAt,
                ConsentMethod: response.ConsentMethod,
                ConsentVersion: response.ConsentVersion,
                LastChangedAt: response.LastChangedAt);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "marketing_consent select failed");
            return Unknown;
        }
    }

    /// <summary>
    /// All three write paths share one RPC. Only the consent value and the method label recorded
    /// with the change differ.
    /// </summary>
    public Task ChangeConsentAsync(bool consent, CancellationToken ct = default)
        => WriteConsentViaRpcAsync(consent, "in_app_toggle", ct);

    public Task AcceptFromSignupDialogAsync(CancellationToken ct = default)
        => WriteConsentViaRpcAsync(consent: true, method: "sign_up_dialog", ct);

    /// <summary>
    /// Accept and decline carry distinct method labels, so the two outcomes stay distinguishable in
    /// the table.
    /// </summary>
    public Task DecideFromCancelDialogAsync(bool accepted, CancellationToken ct = default)
        => WriteConsentViaRpcAsync(consent: accepted,
            method: accepted ? "cancel_dialog_accept" : "cancel_dialog_decline",
            ct);
}

public sealed partial class MarketingConsentService
{
    private async Task WriteConsentViaRpcAsync(bool consent, string method, CancellationToken ct)
    {
        var session = supabase.Auth.CurrentSession;
        if (session?.User?.Id is null || !Guid.TryParse(session.User.Id, out var authUserId))
            throw new InvalidOperationException("Not signed in.");

        var now = DateTimeOffset.UtcNow;
        await supabase.From<MarketingConsentRow>().Upsert(new MarketingConsentRow
        {
            AuthUserId = authUserId,
            Consent = consent,
            ConsentAt = now,
            ConsentMethod = method,
            ConsentVersion = MarketingConsentRow.CurrentVersion,
            LastChangedAt = now,
        }, cancellationToken: ct);
    }
}
