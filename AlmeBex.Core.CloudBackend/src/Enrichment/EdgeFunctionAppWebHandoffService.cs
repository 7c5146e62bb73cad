/*
 * Gets a web-app continuation URL from the "app-web-handoff" edge function through the injected
 * EdgeFunctionClient. CreateHandoffUrlAsync fills a private HandoffRequest with the caller's tier
 * and destination plus a fixed path, invokes the function, and reads Url from the private
 * HandoffResponse that the client returns.
 */
using Microsoft.Extensions.Logging;

namespace AlmeBex.Core.CloudBackend.Enrichment;

/// <summary>
/// Production impl. Calls the <c>app-web-handoff</c> edge function, which
/// mints a one-use sign-in link and hands back the URL the client opens
/// to continue in the web app.
/// </summary>
public sealed class EdgeFunctionAppWebHandoffService : IAppWebHandoffService
{
    private readonly EdgeFunctionClient _client;
    private readonly ILogger<EdgeFunctionAppWebHandoffService> _logger;

    public EdgeFunctionAppWebHandoffService(
        EdgeFunctionClient client,
        ILogger<EdgeFunctionAppWebHandoffService> logger)
    {
        _client = client;
        _logger = logger;
    }

    public async Task<string> CreateHandoffUrlAsync(
        string tier = "pro",
        string destination = "overview",
        CancellationToken ct = default)
    {
        // Only Tier and Destination vary per call; Path is always "/app-handoff".
        var request = new HandoffRequest
        {
            Tier = tier,
            Destination = destination,
            Path = "/app-handoff",
        };
        var response = await _client.InvokeAsync<HandoffRequest, HandoffResponse>(
            "app-web-handoff", request, ct);
        // A null reply or a blank Url throws InvalidOperationException, so callers never receive
        // an empty string as a URL.
        if (response is null || string.IsNullOrWhiteSpace(response.Url))
            throw new InvalidOperationException("Empty response from app-web-handoff");
        return response.Url;
    }

    private sealed class HandoffRequest
    {
        public string? Tier { get; set; }
        public string? Destination { get; set; }
        public string? Path { get; set; }
    }

    private sealed class HandoffResponse
    {
        public string? Url { get; set; }
    }
}
