/*
 * Server admission refusal reason, with optional retry and reset hints.
 */
namespace AlmeBex.Core.CloudBackend.Assistant;

public sealed record HostedAdmissionRefusal(
    string Reason, int? RetryAfterSeconds, DateTimeOffset? ResetsAt)
{
    public const string Code = "admission_refused";
}
