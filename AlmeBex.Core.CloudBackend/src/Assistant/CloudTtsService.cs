using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Supabase;
using Supabase.Gotrue;
using AlmeBex.Core.CloudBackend.Configuration;
using AlmeBex.Core.Ai;

namespace AlmeBex.Core.CloudBackend.Assistant;

/// <summary>
/// <see cref="ICloudTtsService"/> implementation over the <c>tts-proxy</c> Edge Function.
///
/// Every call carries the signed-in customer's own bearer token — exactly like the chat
/// client — so the proxy's single <c>review_requests</c> gate (subscribe →
/// trial budget → paid balance → 402) applies. There is no client-side key and no
/// shared secret to leak; this client attaches the token, nothing more.
///
/// The voice id is NEVER taken from the customer: the proxy pins it server-side, because the
/// voice name is metered by ElevenLabs and is the tier separator. The <c>voice</c> argument
/// is accepted for interface symmetry and ignored.
 /// </summary>
public sealed class CloudTtsService : ICloudTtsService
{
    /// <summary>
    /// One HttpClient is shared by every instance and call, so connections are reused rather than a
    /// new socket pool being opened per request.
    /// </summary>
    private static readonly HttpClient Http = new();

    private readonly Supabase.Client _supabase;
    private readonly CloudBackendOptions _options;
    private readonly ILogger<CloudTtsService> _logger;
    private readonly IAiConsentGate _aiConsent;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public CloudTtsService(
        Supabase.Client supabase,
        CloudBackendOptions options,
        ILogger<CloudTtsService> logger,
        IAiConsentGate? aiConsent = null)
    {
        _supabase = supabase;
        _options = options;
        _logger = logger;
        // A missing gate becomes the no-op instance, so _aiConsent is never null.
        _aiConsent = aiConsent ?? NoopAiConsentGate.Instance;
    }

    public bool IsConfigured => _options.IsConfigured;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public async Task<byte[]> SynthesizeAsync(string text, string voice, CancellationToken ct)
    {
        // Without a session no request is sent at all; the caller gets the same auth error as a
        // 401.
        var session = _supabase.Auth.CurrentSession ?? throw new AssistantAuthException();
        // Nor is one sent without the account's recorded consent to cloud AI processing.
        var consent = await _aiConsent.EnsureCloudProcessingAllowedAsync(
            session.AccessToken, _options.Supabase.AnonKey, _options.Supabase.Url, ct);
        if (!consent.IsAllowed) throw new AiConsentRequiredException(AiConsentPromptKind.CloudEndpoint, consent);
        // The body carries only the text; the voice argument never leaves the client.
        var request = new HttpRequestMessage(HttpMethod.Post, _options.TtsEdgeFunctionUri)
        {
            Content = new StringContent(
                JsonSerializer.Serialize(new TtsEdgeRequest { Text = text }),
                System.Text.Encoding.UTF8,
                "application/json"),
        };
        // The user's token authenticates the call AND is how the backend attributes the spend.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);

        // The response is disposed when this method returns, after ReadSpeechAsync has finished
        // reading the content.
        using var response = await Http.SendAsync(request, ct);
        return await ReadSpeechAsync(response);
    }

    // ───────────────────────────────────────────────────── response handling

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private async Task<byte[]> ReadSpeechAsync(HttpResponseMessage response)
    {
        // The body is read as text for every status, so each case below can use the error fields.
        // A non-JSON or empty body leaves error null and the fallbacks apply.
        var body = await response.Content.ReadAsStringAsync();
        ErrorEnvelope? error = null;
        if (!string.IsNullOrWhiteSpace(body))
        {
            try { error = JsonSerializer.Deserialize<ErrorEnvelope>(body); }
            catch (JsonException) { /* not a JSON error */ }
        }

        switch (response.StatusCode)
        {
            case HttpStatusCode.Unauthorized:
                // 401 ends the whole flow before any quota logic — notably it advertises nothing.
                throw new AssistantAuthException();

            case HttpStatusCode.PaymentRequired:
                throw new ReviewLimitException();

            // Concurrency cap or hit rate limit — the daily Review allowance is intact.
            // Transient and distinct from the exhausted-allowance 402.
            case HttpStatusCode.TooManyRequests:
                // RetryAfterSeconds is null when the body was not JSON or lacked the field.
                throw new AssistantTemporarilyBusyException(error?.RetryAfterSeconds);

            case HttpStatusCode.ServiceUnavailable:
                // 503 means the proxy is not set up, not a transient failure, so it is not mapped
                // to busy.
                throw new AssistantNotConfiguredException();

            default:
                if (!response.IsSuccessStatusCode)
                {
                    // Example: a 500 with an empty body gives type "assistant_unavailable" and
                    // "Tutor voice call failed (HTTP 500)."
                    throw new AssistantRequestException(
                        error?.Type ?? "assistant_unavailable",
                        error?.Error ?? $"Tutor voice call failed (HTTP {(int)response.StatusCode}).");
                }
                // Only success statuses reach this line; the audio is the raw response bytes.
                return await response.Content.ReadAsByteArrayAsync();
        }
    }

    private sealed class TtsEdgeRequest
    {
        [JsonPropertyName("text")] public string Text { get; set; } = "";
    }

    /// <summary>The proxy's error body.</summary>
    private sealed class ErrorEnvelope
    {
        [JsonPropertyName("type")] public string? Type { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("retryAfterSeconds")] public int? RetryAfterSeconds { get; set; }
    }
}
