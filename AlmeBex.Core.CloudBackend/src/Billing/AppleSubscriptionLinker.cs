/*
 * Posts a transaction id to the apple-subscriptions function through the shared edge-function
 * client and returns an AppleLinkResult in every case. LinkRequest is the outgoing body and
 * AppleLinkResponse is the parsed reply; both map their members to snake_case JSON names. No
 * exception from the call leaves LinkAsync: a failure becomes a result with Failure and Message
 * set.
 */
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Configuration;
using AlmeBex.Core.CloudBackend.Enrichment;

namespace AlmeBex.Core.CloudBackend.Billing;

/// <summary>
/// Apple-subscription linker backed by the Supabase Edge Function
/// <c>apple-subscriptions</c>.
/// </summary>
public sealed class EdgeFunctionAppleSubscriptionLinker : IAppleSubscriptionLinker
{
    private const string FunctionName = "apple-subscriptions";

    private readonly EdgeFunctionClient _client;
    private readonly CloudBackendOptions _options;
    private readonly ILogger<EdgeFunctionAppleSubscriptionLinker> _logger;

    public EdgeFunctionAppleSubscriptionLinker(
        EdgeFunctionClient client,
        CloudBackendOptions options,
        ILogger<EdgeFunctionAppleSubscriptionLinker> logger)
    {
        // A null dependency fails here at construction, not on the first link attempt.
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public bool IsConfigured => _client.IsConfigured;

    public async Task<AppleLinkResult> LinkAsync(string transactionId, CancellationToken ct = default)
    {
        try
        {
            var response = await _client.InvokeAsync<LinkRequest, AppleLinkResponse>(
                FunctionName, new LinkRequest { TransactionId = transactionId }, ct);
            // Success is set only on this path, once a reply has been deserialised; the other
            // fields are copied from it as they are, nulls included.
            return new AppleLinkResult
            {
                Success = true,
                Tier = response.Tier,
                SubscriptionStatus = response.SubscriptionStatus,
                ValidUntil = response.ValidUntil,
                Environment = response.Environment,
            };
        }
        catch (Exception ex)
        {
            // Catching Exception also covers cancellation through ct, so even a cancelled call
            // returns a failed result instead of throwing.
            _logger.LogInformation(ex, "apple-subscriptions link/verify failed");
            var translated = EdgeFunctionAppleSubscriptionException.FromException(ex);
            // Success keeps its default false, and tier, status, expiry and environment stay null.
            return new AppleLinkResult { Failure = translated.Code, Message = translated.Message };
        }
    }

    private sealed record LinkRequest
    {
        [JsonPropertyName("transaction_id")]
        public required string TransactionId { get; init; }
    }
}

/// <summary>The server's link/verification response.</summary>
public sealed record AppleLinkResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; init; }

    [JsonPropertyName("tier")]
    public string? Tier { get; init; }

    [JsonPropertyName("status")]
    public string? SubscriptionStatus { get; init; }

    [JsonPropertyName("valid_until")]
    public DateTimeOffset? ValidUntil { get; init; }

    [JsonPropertyName("environment")]
    public string? Environment { get; init; }
}

/// <summary>Result of a link/verify attempt.</summary>
public sealed record AppleLinkResult
{
    public bool Success { get; init; }

    /// <summary>
    /// Defaults to None, so the success path does not need to set it.
    /// </summary>
    public AppleLinkFailure Failure { get; init; } = AppleLinkFailure.None;
    public string? Message { get; init; }
    public string? Tier { get; init; }
    public string? SubscriptionStatus { get; init; }
    public DateTimeOffset? ValidUntil { get; init; }
    public string? Environment { get; init; }
}
