using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlmeBex.Licensing.Contracts;

/// <summary>
/// <c>SupabaseLicensing.activate</c> / <c>refresh</c> — the trial-licence
/// state for a machine, including the invariant slice. Mirror the dict
/// <c>_account_row_to_state</c> returns.
/// </summary>
public sealed record ActivationResult(
    string Status,
    string? ExpiresAt,
    int? DaysRemaining,
    [property: JsonPropertyName("training_days_total")] int TrainingDaysTotal,
    [property: JsonPropertyName("training_expires_at")] string? TrainingExpiresAt,
    [property: JsonPropertyName("training_days_remaining")] int? TrainingDaysRemaining,
    [property: JsonPropertyName("training_status")] string? TrainingStatus,
    [property: JsonPropertyName("trial_mode")] string? TrialMode,
    [property: JsonPropertyName("trial_expires_at")] string? TrialExpiresAt,
    string Licence,
    string Token,
    [property: JsonPropertyName("customer_name")] string CustomerName = "",
    [property: JsonPropertyName("customer_email")] string CustomerEmail = "",
    [property: JsonPropertyName("account_created_at")] string AccountCreatedAt = "",
    [property: JsonPropertyName("shared_with")] IReadOnlyList<string>? SharedWith = null,
    [property: JsonPropertyName("auto_refund_eligibility")] AutoRefundEligibility? AutoRefundEligibility = null,
    [property: JsonPropertyName("customer_unsubscribed_emails_at")] string? CustomerUnsubscribedEmailsAt = null);
