using AlmeBex.Core.Ai;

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
}
