using AlmeBex.Core.Ai;
using AlmeBex.Core.CloudBackend.Enrichment;

namespace AlmeBex.Core.CloudBackend.Assistant;

public sealed record HostedConversationSummary(
    string Id,
    string Title,
    DateTimeOffset? LastMessageAt,
    string Preview);

public sealed class HostedAssistantException(string message, Exception? inner = null)
    : Exception(message, inner)
{
    public const string FileRefusedCode = "attachment_rejected";

    public int? RetryAfterSeconds { get; init; }

    public AiGateOutcome? AiConsent { get; init; }

    /// <summary>
    /// Only the ConsentMissing outcome reads true; a null AiConsent or any other outcome reads
    /// false.
    /// </summary>
    public bool IsAiConsentMissing => AiConsent == AiGateOutcome.ConsentMissing;

    public bool ReportRefusal { get; init; }

    /// <summary>
    /// Set on admission refusals; callers branch on its Reason to pick quota or busy handling.
    /// </summary>
    public HostedAdmissionRefusal? Admission { get; init; }

    /// <summary>True when the server explicitly rejected an attachment.</summary>
    public bool FileRefused { get; init; }

    /// <summary>The same consent refusal as an enrichment failure, for callers on the enrichment path.</summary>
    public EnrichmentException IntoEnrichmentAiConsentException(string message) =>
        new(message, this) { AiConsent = AiConsent ?? AiGateOutcome.ConsentMissing, ReportRefusal = ReportRefusal };
}

/// <summary>The <see cref="HostedAdmissionRefusal.Reason"/> values callers branch on.</summary>
public static class HostedAdmissionReasons
{
    public const string QuotaExceeded = "quota_exceeded";
    public const string Busy = "busy";
}

public sealed class HostedQuotaExceededException(
    string message, DateTimeOffset? resetsAt, int? retryAfterSeconds, Exception? inner = null)
    : Exception(message, inner)
{
    public DateTimeOffset? ResetsAt { get; } = resetsAt;

    public int? RetryAfterSeconds { get; } = retryAfterSeconds;
}

public sealed class HostedTranscriptionBusyException(string message, int? retryAfterSeconds, Exception? inner = null)
    : Exception(message, inner)
{
    public int? RetryAfterSeconds { get; } = retryAfterSeconds;
}

/// <summary>No session, or the server refused its token (401).</summary>
public sealed class AssistantAuthException() : Exception("Sign in again to use the tutor.");

/// <summary>The review allowance is used up (402).</summary>
public sealed class ReviewLimitException() : Exception("The review allowance is used up.");

/// <summary>Too many requests at once (429); the allowance itself is intact.</summary>
public sealed class AssistantTemporarilyBusyException(int? retryAfterSeconds)
    : Exception("The tutor is busy right now. Please try again shortly.")
{
    public int? RetryAfterSeconds { get; } = retryAfterSeconds;
}

/// <summary>The server side of the tutor is not set up (503).</summary>
public sealed class AssistantNotConfiguredException() : Exception("The tutor is not set up on the server.");

public sealed class AssistantRequestException(string type, string message) : Exception(message)
{
    /// <summary>The server's machine-readable failure type.</summary>
    public string Type { get; } = type;
}
