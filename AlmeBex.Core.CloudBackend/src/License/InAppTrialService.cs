using Microsoft.Extensions.Logging;
using Supabase;
using AlmeBex.Core.Store;

namespace AlmeBex.Core.CloudBackend.License;

/// <summary>
/// App-store-abuse-prevention trial: an in-app trial that is tied to the
/// signed-in account rather than to any store purchase.
///
/// Two surfaces:
///   (a) <see cref="GetOfferAsync"/>: ask the server what offer to show. Returns
///       null if licensing is paused, if the signed-in user already has a
///       non-free license, or if they've already had a trial. Same response
///       works across sign-in / sign-out / new install — has no relationship
///       to any IAP transaction state.
///   (b) <see cref="StartAsync"/>: user clicked "Start free trial". Server mints
///       licenses row + inapp_trials row + audit log + updates current_tier
///       in one transaction. Idempotent: second call returns existing trial.
/// </summary>
public sealed class InAppTrialService(
    Supabase.Client supabase,
    ILogger<InAppTrialService> logger) : IInAppTrialService
{
    /// <summary>
    /// Null means "show no offer". That covers no signed-in user, an empty response, offered=false,
    /// and any RPC or parse failure, which is logged. A failure looks the same as ineligibility.
    /// </summary>
    public async Task<InAppTrialOffer?> GetOfferAsync(CancellationToken ct = default)
    {
        var session = supabase.Auth.CurrentSession;
        if (session?.User?.Id is null || !Guid.TryParse(session.User.Id, out var authUserId))
            return null;

        var uid = authUserId.ToString();
        try
        {
            // The RPC returns a row set. Only the first row is read.
            var response = await supabase.Rpc("gift_pool_in_app_trial_offer", new { p_auth_user_id = uid });
            if (string.IsNullOrWhiteSpace(response.Content)) return null;
            var rows = System.Text.Json.JsonSerializer.Deserialize<List<System.Text.Json.JsonElement>>(response.Content);
            if (rows is null || rows.Count == 0) return null;
            var row = rows[0];
            // GetProperty throws if "offered" is missing or not a boolean. The catch below turns
            // that into null.
            var offered = row.GetProperty("offered").GetBoolean();
            if (!offered) return null;
            // A missing or non-string tier falls back to "pro", and a missing or non-integer days
            // falls back to 30.
            var tier = row.TryGetProperty("tier", out var t) && t.ValueKind == System.Text.Json.JsonValueKind.String
                ? t.GetString() ?? "pro"
                : "pro";
            var days = row.TryGetProperty("days", out var d) && d.TryGetInt32(out var di) ? di : 30;
            // Without a parseable server expiry, the expiry is estimated from the local clock
            // (days=30 gives now + 30 days). This may not match the expiry the server mints on
            // start.
            var expiresAt = row.TryGetProperty("expires_at", out var e) && e.ValueKind == System.Text.Json.JsonValueKind.String
                && DateTimeOffset.TryParse(e.GetString(), out var ea)
                ? ea
                : DateTimeOffset.UtcNow.AddDays(days);
            return new InAppTrialOffer { Enabled = true, Eligible = true, Days = days };
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "gift_pool_in_app_trial_offer failed");
            return null;
        }
    }

    /// <summary>
    /// This never throws for server or parse errors. Every failure becomes Started=false with a
    /// message, so callers only need to check Started.
    /// </summary>
    public async Task<InAppTrialResult> StartAsync(string channel, CancellationToken ct = default)
    {
        var session = supabase.Auth.CurrentSession;
        if (session?.User?.Id is null || !Guid.TryParse(session.User.Id, out var authUserId))
        {
            return new InAppTrialResult { Started = false, Reason = "Not signed in." };
        }

        // The RPC uses auth.uid() server-side. The Supabase .Rpc extension
        // requires an explicit parameter even if the function ignores it, so
        // we pass the same id we already have locally (RLS gates anyway).
        var uid = authUserId.ToString();
        try
        {
            var response = await supabase.Rpc("gift_pool_start_in_app_trial", new { p_auth_user_id = uid });
            if (string.IsNullOrWhiteSpace(response.Content))
            {
                return new InAppTrialResult { Started = false,
                    Reason = "Server returned no data." };
            }
            var rows = System.Text.Json.JsonSerializer.Deserialize<List<System.Text.Json.JsonElement>>(response.Content);
            if (rows is null || rows.Count == 0)
            {
                return new InAppTrialResult { Started = false,
                    Reason = "Server returned empty result." };
            }
            var row = rows[0];
            // A missing or non-boolean "started" throws here and is reported through the catch as
            // a failed signup.
            var started = row.GetProperty("started").GetBoolean();
            var tier = row.TryGetProperty("tier", out var t) && t.ValueKind == System.Text.Json.JsonValueKind.String
                ? t.GetString()
                : null;
            // ExpiresAt can be null even when Started is true, if the server omits the expiry or
            // sends one that fails to parse.
            var expiresAt = row.TryGetProperty("expires_at", out var e) && e.ValueKind == System.Text.Json.JsonValueKind.String
                && DateTimeOffset.TryParse(e.GetString(), out var ea)
                    ? (DateTimeOffset?)ea
                    : null;
            return new InAppTrialResult { Started = started, ValidUntil = expiresAt, Tier = tier };
        }
        catch (Exception ex)
        {
            // The exception text is copied into Message, which may be shown to the user.
            logger.LogWarning(ex, "gift_pool_start_in_app_trial failed");
            return new InAppTrialResult { Started = false,
                Reason = $"Trial signup failed: {ex.Message}" };
        }
    }
}
