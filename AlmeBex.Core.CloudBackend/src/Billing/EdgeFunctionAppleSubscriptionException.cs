using System.Text.Json;
using AlmeBex.Core.CloudBackend.Enrichment;

namespace AlmeBex.Core.CloudBackend.Billing;

/// <summary>A failed <c>apple-subscriptions</c> call, sorted into <see cref="AppleLinkFailure"/>.</summary>
public sealed class EdgeFunctionAppleSubscriptionException(AppleLinkFailure code, string message, Exception? inner = null)
    : Exception(message, inner)
{
    public AppleLinkFailure Code { get; } = code;

    /// <summary>Sorts a failure by its HTTP status; a reply that was not the expected JSON counts as not permitted.</summary>
    public static EdgeFunctionAppleSubscriptionException FromException(Exception ex)
    {
        var code = ex switch
        {
            EnrichmentException { StatusCode: 409 } => AppleLinkFailure.AlreadyLinkedToAnotherFamily,
            EnrichmentException { StatusCode: 422 } => AppleLinkFailure.UnknownToApple,
            EnrichmentException { StatusCode: 401 or 403 } => AppleLinkFailure.NotPermitted,
            EnrichmentException { StatusCode: 503 } => AppleLinkFailure.ServerNotConfigured,
            JsonException => AppleLinkFailure.NotPermitted,
            _ => AppleLinkFailure.Transient,
        };
        // For a 409 the server's error is the other family's display name.
        var message = (ex as EnrichmentException)?.ServerError is { Length: > 0 } server ? server : ex.Message;
        return new EdgeFunctionAppleSubscriptionException(code, message, ex);
    }
}
