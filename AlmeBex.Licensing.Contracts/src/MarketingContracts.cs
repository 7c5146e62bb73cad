/*
 * Defines the JSON shapes for marketing email sends, consent state, campaign history, book moves
 * and opt-in requests, each property bound to a snake_case key through JsonPropertyName. The types
 * are records with init-only properties, so System.Text.Json can fill them during deserialization
 * and callers cannot reassign those properties afterwards. Members marked JsonIgnore (ReasonLabel,
 * AcceptedCount, CanAskNow) derive values from the serialized fields and are left out of
 * serialized JSON. MarketingSegments collects the segment strings that the Segment fields and
 * senders use.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlmeBex.Licensing.Contracts
{
    public static class MarketingSegments
    {
        /// <summary>
        /// Lists the same five strings as the constants below, in the same order; "all" is both the
        /// first entry here and the value of AllConsented.
        /// </summary>
        public static readonly string[] All =
        {
            "all",
            "active",
            "trialing",
            "lapsed",
            "no_license",
        };

        public const string AllConsented = "all";
        public const string Active = "active";
        public const string Trialing = "trialing";
        public const string Lapsed = "lapsed";
        public const string NoLicense = "no_license";
    }

    /// <summary>
    /// Three independent flags read from the "consent", "eligible" and "asked" keys; a key missing
    /// from the JSON leaves its flag false.
    /// </summary>
    public sealed record MarketingConsentState
    {
        [JsonPropertyName("consent")]
        public bool Consent { get; init; }

        [JsonPropertyName("eligible")]
        public bool Eligible { get; init; }

        [JsonPropertyName("asked")]
        public bool Asked { get; init; }
    }

    public sealed record MarketingSuppressedRecipient
    {
        [JsonPropertyName("email")]
        public string Email { get; init; } = "";

        [JsonPropertyName("reason")]
        public string Reason { get; init; } = "";

        /// <summary>
        /// Maps the three known reason codes to readable labels and falls back to the raw Reason
        /// for any other code, so a new code still shows as its code rather than blank.
        /// </summary>
        [JsonIgnore]
        public string ReasonLabel => Reason switch
        {
            "invalid_email" => "Invalid address",
            "recently_sent" => "Recently emailed",
            "marketing_opt_out" => "Unsubscribed",
            _ => Reason,
        };
    }

    public sealed record MarketingSuppressionCheck
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; init; }

        [JsonPropertyName("scope")]
        public string Scope { get; init; } = "";

        [JsonPropertyName("detail")]
        public string? Detail { get; init; }
    }

    /// <summary>
    /// Batch and Status are plain ints, so a missing key reads as 0 rather than null.
    /// </summary>
    public sealed record MarketingSendBatchError
    {
        [JsonPropertyName("batch")]
        public int Batch { get; init; }

        [JsonPropertyName("status")]
        public int Status { get; init; }

        [JsonPropertyName("detail")]
        public string? Detail { get; init; }
    }

    public sealed record MarketingSendResult
    {
        [JsonPropertyName("recipients")]
        public int Recipients { get; init; }

        /// <summary>
        /// Nullable so a missing "accepted" key can be told apart from an explicit 0; AcceptedCount
        /// relies on that difference.
        /// </summary>
        [JsonPropertyName("accepted")]
        public int? Accepted { get; init; }

        [JsonPropertyName("audience")]
        public int? Audience { get; init; }

        /// <summary>
        /// Both this list and Errors stay null when their keys are absent, unlike the defaulted
        /// lists in OptinSendResult, so readers must check for null.
        /// </summary>
        [JsonPropertyName("suppressed")]
        public List<MarketingSuppressedRecipient>? Suppressed { get; init; }

        [JsonPropertyName("suppressed_count")]
        public int? SuppressedCount { get; init; }

        [JsonPropertyName("suppression_check")]
        public MarketingSuppressionCheck? SuppressionCheck { get; init; }

        [JsonPropertyName("summary")]
        public string? Summary { get; init; }

        [JsonPropertyName("campaign_id")]
        public Guid? CampaignId { get; init; }

        [JsonPropertyName("errors")]
        public List<MarketingSendBatchError>? Errors { get; init; }

        /// <summary>
        /// Falls back to Recipients only when Accepted is null, e.g. Accepted null and Recipients
        /// 40 gives 40, while Accepted 0 and Recipients 40 gives 0.
        /// </summary>
        [JsonIgnore]
        public int AcceptedCount => Accepted ?? Recipients;
    }

    public sealed record MarketingCampaignRow
    {
        [JsonPropertyName("id")]
        public Guid Id { get; init; }

        [JsonPropertyName("subject")]
        public string Subject { get; init; } = "";

        [JsonPropertyName("body_text")]
        public string BodyText { get; init; } = "";

        /// <summary>
        /// Holds a segment string as sent, with no check against MarketingSegments; an empty
        /// default means the key was missing.
        /// </summary>
        [JsonPropertyName("segment")]
        public string Segment { get; init; } = "";

        [JsonPropertyName("sent_by_name")]
        public string SentByName { get; init; } = "";

        [JsonPropertyName("recipient_count")]
        public int RecipientCount { get; init; }

        [JsonPropertyName("is_test")]
        public bool IsTest { get; init; }

        /// <summary>
        /// DateTimeOffset keeps the offset from the JSON value; a missing key leaves
        /// default(DateTimeOffset).
        /// </summary>
        [JsonPropertyName("created_at")]
        public DateTimeOffset CreatedAt { get; init; }
    }

    public sealed record MoveBookRow
    {
        [JsonPropertyName("book_id")]
        public Guid BookId { get; init; }

        [JsonPropertyName("title")]
        public string Title { get; init; } = "";

        [JsonPropertyName("is_example")]
        public bool IsExample { get; init; }

        [JsonPropertyName("added_by_mover")]
        public bool AddedByMover { get; init; }

        [JsonPropertyName("target_has_it")]
        public bool TargetHasIt { get; init; }

        [JsonPropertyName("moving")]
        public bool Moving { get; init; }
    }

    public sealed record OptinCandidateRow
    {
        [JsonPropertyName("user_id")]
        public Guid UserId { get; init; }

        [JsonPropertyName("email")]
        public string Email { get; init; } = "";

        [JsonPropertyName("display_name")]
        public string DisplayName { get; init; } = "";

        [JsonPropertyName("family_name")]
        public string FamilyName { get; init; } = "";

        [JsonPropertyName("tier")]
        public string Tier { get; init; } = "";

        [JsonPropertyName("request_count")]
        public int RequestCount { get; init; }

        [JsonPropertyName("pending_request_at")]
        public DateTimeOffset? PendingRequestAt { get; init; }

        [JsonPropertyName("last_requested_at")]
        public DateTimeOffset? LastRequestedAt { get; init; }

        /// <summary>
        /// True only while PendingRequestAt is null; LastRequestedAt and RequestCount play no part,
        /// so a user asked before but with no pending request can be asked again.
        /// </summary>
        [JsonIgnore]
        public bool CanAskNow => PendingRequestAt is null;
    }

    public sealed record OptinSendResult
    {
        [JsonPropertyName("requested")]
        public int Requested { get; init; }

        [JsonPropertyName("accepted")]
        public int Accepted { get; init; }

        /// <summary>
        /// Starts as an empty list, so when the "refused" or "suppressed" key is absent readers can
        /// enumerate without a null check.
        /// </summary>
        [JsonPropertyName("refused")]
        public List<OptinRefusedRecipient> Refused { get; init; } = new();

        [JsonPropertyName("suppressed")]
        public List<MarketingSuppressedRecipient> Suppressed { get; init; } = new();

        [JsonPropertyName("suppressed_count")]
        public int? SuppressedCount { get; init; }

        [JsonPropertyName("suppression_check")]
        public MarketingSuppressionCheck? SuppressionCheck { get; init; }

        [JsonPropertyName("summary")]
        public string Summary { get; init; } = "";

        [JsonPropertyName("errors")]
        public List<MarketingSendBatchError>? Errors { get; init; }

        [JsonPropertyName("is_test")]
        public bool IsTest { get; init; }
    }
}
