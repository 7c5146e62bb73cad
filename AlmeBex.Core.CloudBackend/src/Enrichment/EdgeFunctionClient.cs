using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Supabase.Gotrue;
using AlmeBex.Core.Ai;
using AlmeBex.Core.CloudBackend.Assistant;
using AlmeBex.Core.CloudBackend.Configuration;

namespace AlmeBex.Core.CloudBackend.Enrichment;

/// <summary>
/// Calls a Supabase Edge Function with the current session's JWT (Phase C
/// contract 2: no function-shared secret; JWT verification happens at the
/// function boundary). Maps non-2xx replies to a typed
/// <see cref="EnrichmentException"/> rather than leaking HTTP plumbing.
///
/// <para>This type lives in Core, which cannot reference the Supabase UI
/// packages (Util.Sdk carries a Photino native-style init) — it builds the
/// client from its options and the shared storage-backed session file instead
/// (see <c>CloudSession.Key</c>). It is also testable: pass a fake session
/// provider.</para>
/// </summary>
public sealed class EdgeFunctionClient
{
    /// <summary>
    /// Total invokes allowed per operation on the transient path — the initial
    /// attempt plus the bounded transient retries (rate-limit Retry-After /
    /// 429 / 5xx, and connection resets). Sized in CONTROLLED measurement
    /// against a production translate spend cap: every extra in-flight attempt
    /// can race other concurrent traffic past the cap, so transient retries
    /// stay few. The backoff for a rate-limited response comes from the
    /// response's Retry-After header (Supabase edge functions send none) or a
    /// fixed delay — never computed from a numeric Retry-After body field,
    /// because `ai-spend-guard.retryDisposition` emits the reset timestamp
    /// under that same key and reading it as seconds-to-wait yielded
    /// Int64.MaxValue ms inside the single-active window (the "there won't be
    /// a retry" stall).
    /// </summary>
    public const int MaxAttempts = 3;

    /// <summary>
    /// Pooled connections are retired well within the HOST RESOLVER LEASE a
    /// socket is held against them, so a long-lived cached HttpClient never
    /// holds an open socket to a mid-fleet-migration backend.
    /// </summary>
    private static readonly TimeSpan PooledConnectionLifetime = TimeSpan.FromSeconds(30);

    // The ceiling for the total wall-clock a single operation may spend waiting
    // across all its retries. It is deliberately generous: in the single-active
    // window the host retries every ~10 s, so an unwaited rate-limit response
    // removes its recovery from the user's reach entirely — an operation that
    // rides a Retry-After out still succeeds on the next foreground attempt, one
    // that does not is a hard "there won't be a retry" stall. Which callers
    // ride the wait out is NOT decided by this ceiling — it is the CALLER's
    // decision to spend, surfaced through a `waiting` progress callback.
    //
    // The measured need the earlier, lower ceiling would not cover (both values
    // from the spec's measurement appendix, Chinese Gatsby ch.1–3):
    //
    //   almebex-translate    rate-limited      p50 52s,   max 84s,   n=9
    //   almebex-grounding    rate-limited      p50 146s,  max 188s,  n=8   <- over 120s
    //   almebex-grounding    429 after 3 tries p50 ~300s, max 540s+        <- over 300s
    //
    // Grounding OUTLASTS a 120s ceiling outright, and the second row exceeds
    // 300s.
    //
    // Budget semantics: one holistic Retry-After-aware budget per operation,
    // CONSUMED by every wait (Retry-After and the fixed backoff alike). A
    // budget that only shrank on a timed-out wait would let this client stack
    // multiple maximum ~60s waits across attempts.

    /// <summary>The total retry-wait ceiling for a single operation.</summary>
    public static readonly TimeSpan MaxTotalRetryWait = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Per-operation ceiling for ONE Retry-After wait — the back-off is
    /// server-hinted, so shortening it manufactures retries the window cannot
    /// absorb. Capped at <see cref="MaxRetryAfter"/>: the host's hint is a
    /// whole-RETRY-WINDOW reset timestamp — uncapped, one such wait could
    /// consume the entire operation budget in a single sleep.
    /// </summary>
    public static readonly TimeSpan MaxRetryAfter = TimeSpan.FromSeconds(60);

    /// <summary>A single wait longer than this counts as a LONG wait against
    /// <see cref="MaxLongWaits"/>.</summary>
    public static readonly TimeSpan LongWaitThreshold = TimeSpan.FromSeconds(30);

    /// <summary>How many LONG waits one operation may spend.</summary>
    public const int MaxLongWaits = 1;

    /// <summary>A wait at least this long is announced to the caller's
    /// <c>waiting</c> progress callback.</summary>
    public static readonly TimeSpan WaitNotifyThreshold = TimeSpan.FromSeconds(10);

    /// <summary>Default per-call request timeout for ordinary enrichment functions.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Request timeout for slower functions (chapter/book summarize — inference
    /// plus transcript fetches can run long). The timeout rides INSIDE the
    /// per-call linked token, not across the whole retry loop, so a maximal
    /// Retry-After wait cannot consume it. Keyed raw name OR resolved URL.
    /// </summary>
    public static readonly TimeSpan SlowFunctionTimeout = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Holds both the raw function names and their resolved absolute URLs, compared
    /// case-insensitively, so a lookup by either form finds a slow function. A new slow function
    /// needs both entries, or lookups by the missing form will not match. The URLs are resolved
    /// once, when the type is initialised.
    /// </summary>
    private static readonly HashSet<string> SlowFunctions = new(new[]
    {
        EdgeFunctionNames.SummarizeBook, EdgeFunctionNames.SummarizeChapter,
        DeviceApi.FunctionUrl(EdgeFunctionNames.SummarizeBook).AbsoluteUri,
        DeviceApi.FunctionUrl(EdgeFunctionNames.SummarizeChapter).AbsoluteUri,
    }, StringComparer.OrdinalIgnoreCase);

    // One handler+client for the process: reuses TCP/TLS to the Supabase
    // edges instead of opening a fresh connection per enrichment call.
    // ConnectTimeout stops a stalled mobile handshake from dribbling through the
    // retry-after budget; RequestTimeout is deliberately NOT set here — it is
    // snapshotted at construction and would strand SlowFunctionTimeout callers.
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        ConnectTimeout = TimeSpan.FromSeconds(10),
        PooledConnectionLifetime = PooledConnectionLifetime,
        PooledConnectionIdleTimeout = TimeSpan.FromSeconds(20)
    });

    // camelCase both ways — the cloud functions use one convention; C# defaults
    // hid latent mismatches like Pinyin↔pinyin.
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly Supabase.Client _supabase;
    private readonly CloudBackendOptions _options;
    private readonly ILogger<EdgeFunctionClient> _logger;
    /// <summary>
    /// Never null after construction: an absent log is replaced by the no-op instance, so refusal
    /// reporting needs no null check.
    /// </summary>
    private readonly IAiConsentRefusalLog _aiConsentRefusalLog;

    /// <summary>The local consent gate — null for a gate-less construction.</summary>
    private readonly IAiConsentGate? _aiConsent;

    /// <summary>
    /// Bounded wait for the live consent as a REAL upload is about to leave the
    /// device (<see cref="IAiConsentResolver"/> — settings, or the first-run
    /// prompt while the wizard is in flight) — so granting or denying there
    /// resolves a suspended call. Null when no resolver is wired.
    /// </summary>
    private readonly IAiConsentResolver? _aiConsentResolver;

    /// <summary>
    /// Only the Supabase client, options and logger are required. Without a consent gate the client
    /// is gate-less, and without a resolver no call is suspended waiting for a live consent
    /// decision.
    /// </summary>
    public EdgeFunctionClient(
        Supabase.Client supabase,
        CloudBackendOptions options,
        ILogger<EdgeFunctionClient> logger,
        IAiConsentGate? aiConsent = null,
        IAiConsentResolver? aiConsentResolver = null,
        IAiConsentRefusalLog? aiConsentRefusalLog = null)
    {
        _supabase = supabase;
        _options = options;
        _logger = logger;
        // Stored as given. Null here is the gate-less construction, which EnrichmentException
        // mirrors with a Disclosed default and a null purpose.
        _aiConsent = aiConsent;
        _aiConsentResolver = aiConsentResolver;
        // The app registers a no-op consent log for the built-for-function
        // path; an un-wired construction resolves that no-op, never throws.
        _aiConsentRefusalLog = aiConsentRefusalLog ?? NoOpAiConsentRefusalLog.Instance;
        if (!string.IsNullOrWhiteSpace(options.Supabase.FunctionsUrl)) DeviceApi.FunctionsUrl = options.Supabase.FunctionsUrl;
    }

    /// <summary>Function names callers pass through <see cref="InvokeAsync{TRequest, TResponse}"/>.</summary>
    public static class Functions
    {
        public const string ComprehensionCheck = "comprehension-check";
    }

    /// <summary>True when a functions base URL is set and a user is signed in.</summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(DeviceApi.FunctionsUrl) && _supabase.Auth.CurrentSession?.AccessToken is not null;

    /// <summary>A failure worth another attempt: the connection failed, reset or timed out.</summary>
    public static bool IsTransientTransportFailure(Exception error) =>
        error is HttpRequestException { StatusCode: null } or TaskCanceledException { InnerException: TimeoutException }
            || error is EnrichmentException { StatusCode: null or >= 500 or 429 };

    /// <summary>
    /// POSTs <paramref name="body"/> as JSON to &lt;functions base&gt;/functions/v1/&lt;name&gt; with the
    /// signed-in user's bearer token. A non-2xx reply throws <see cref="EnrichmentException"/>, or a
    /// <see cref="HostedAssistantException"/> carrying the refusal when the host refused admission.
    /// </summary>
    public async Task<HttpResponseMessage> PostAsync(string name, object body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, DeviceApi.FunctionUrl(name))
        {
            Content = JsonContent.Create(body, body.GetType(), options: Json),
        };
        if (_supabase.Auth.CurrentSession?.AccessToken is { } token)
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(SlowFunctions.Contains(name) ? SlowFunctionTimeout : DefaultTimeout);
        HttpResponseMessage response;
        try
        {
            response = await Http.SendAsync(request, timeout.Token).ConfigureAwait(false);
        }
        catch (HttpRequestException e)
        {
            throw new EnrichmentException($"{name}: the function could not be reached: {e.Message}", e);
        }
        catch (OperationCanceledException e) when (!ct.IsCancellationRequested)
        {
            throw new EnrichmentException($"{name}: the function did not answer in time.", e);
        }
        if (response.IsSuccessStatusCode) return response;

        using (response)
        {
            var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            _logger.LogWarning("Edge function {Name} returned {Status}: {Body}", name, (int)response.StatusCode, text);
            var error = ReadError(text);
            if (error == HostedAdmissionRefusal.Code && JsonSerializer.Deserialize<HostedAdmissionRefusal>(text, Json) is { } refusal)
            {
                throw new HostedAssistantException($"{name} refused admission: {refusal.Reason}")
                {
                    Admission = refusal,
                    RetryAfterSeconds = refusal.RetryAfterSeconds,
                };
            }
            throw new EnrichmentException($"{name} returned {(int)response.StatusCode}: {text}")
            {
                StatusCode = (int)response.StatusCode,
                RetryAfter = response.Headers.RetryAfter?.Delta,
                ServerError = error,
            };
        }
    }

    /// <summary>POSTs and returns the body text; a non-2xx status throws as <see cref="PostAsync(string, object, CancellationToken)"/> does.</summary>
    public async Task<string> PostJsonAsync(string name, object body, CancellationToken ct)
    {
        using var response = await PostAsync(name, body, ct).ConfigureAwait(false);
        return await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
    }

    public Task<T?> DeserializeAsync<T>(string json, CancellationToken ct) =>
        Task.FromResult(string.IsNullOrWhiteSpace(json) ? default : JsonSerializer.Deserialize<T>(json, Json));

    /// <summary>
    /// POSTs <paramref name="body"/> and reads the reply as <typeparamref name="TResponse"/>. With
    /// <paramref name="aiPurpose"/> the content goes to an AI provider, so the consent gate must allow
    /// that purpose first. With <paramref name="retryTransient"/> a transient failure is tried again,
    /// up to <see cref="MaxAttempts"/>, and each long wait is reported to <paramref name="waiting"/>.
    /// </summary>
    public async Task<TResponse> InvokeAsync<TRequest, TResponse>(string name, TRequest body, CancellationToken ct,
        IProgress<TimeSpan>? waiting = null, AiPurpose? aiPurpose = null, bool retryTransient = false)
    {
        if (aiPurpose is { } purpose) await EnsureAiConsentAsync(purpose, ct).ConfigureAwait(false);

        var budget = RetryBudget.Fresh;
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return await DeserializeAsync<TResponse>(await PostJsonAsync(name, body!, ct).ConfigureAwait(false), ct).ConfigureAwait(false)
                    ?? throw new EnrichmentException($"{name} returned no content.");
            }
            catch (Exception e) when (retryTransient && attempt < MaxAttempts && IsTransientTransportFailure(e)
                && NextWait(e, attempt, ref budget) is { } wait)
            {
                if (wait >= WaitNotifyThreshold) waiting?.Report(wait);
                await Task.Delay(wait, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// The wait before the next attempt, taken from <paramref name="budget"/>: the server's Retry-After
    /// (at most <see cref="MaxRetryAfter"/>) or a fixed backoff; null when the budget cannot pay it.
    /// </summary>
    private static TimeSpan? NextWait(Exception error, int attempt, ref RetryBudget budget)
    {
        var wait = (error as EnrichmentException)?.RetryAfter ?? TimeSpan.FromSeconds(attempt);
        if (wait > MaxRetryAfter) wait = MaxRetryAfter;
        var isLong = wait > LongWaitThreshold;
        if (wait > budget.Remaining || (isLong && budget.LongWaitsRemaining == 0)) return null;
        budget = new RetryBudget(budget.Remaining - wait, budget.LongWaitsRemaining - (isLong ? 1 : 0));
        return wait;
    }

    /// <summary>
    /// The gate's outcome for <paramref name="purpose"/>; one that needs a person goes to the resolver.
    /// A refusal throws <see cref="EnrichmentException"/> carrying the outcome.
    /// </summary>
    private async Task EnsureAiConsentAsync(AiPurpose purpose, CancellationToken ct)
    {
        if (_aiConsent is null) return;
        var outcome = (await _aiConsent.CheckAsync(purpose, ct).ConfigureAwait(false)).Outcome;
        if (outcome != AiGateOutcome.Allowed && _aiConsentResolver is not null)
            outcome = await _aiConsentResolver.GateAsync(purpose, outcome, ct).ConfigureAwait(false);
        if (outcome is AiGateOutcome.Allowed or AiGateOutcome.Proceed or AiGateOutcome.Disclosed) return;

        throw new EnrichmentException($"AI consent for {purpose} is not given ({outcome}).")
        {
            AiConsent = outcome,
            AiPurpose = purpose,
            ReportRefusal = _aiConsentRefusalLog.TryRecord(purpose, outcome),
        };
    }

    private static string? ReadError(string body)
    {
        try
        {
            return JsonDocument.Parse(body).RootElement is { ValueKind: JsonValueKind.Object } root
                && root.TryGetProperty("error", out var e) ? e.ToString() : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// The retry wall-clock and the LONG waits an operation may still spend.
    /// </summary>
    /// <param name="Remaining">Wait time the operation may still spend.</param>
    /// <param name="LongWaitsRemaining">
    /// How many LONG waits (above <see cref="LongWaitThreshold"/>) an
    /// operation may still spend.
    /// </param>
    public readonly record struct RetryBudget(TimeSpan Remaining, int LongWaitsRemaining)
    {
        /// <summary>
        /// The budget an operation starts with: the full MaxTotalRetryWait and MaxLongWaits. A
        /// property, so every read builds a new value. Example: after one 60 s wait, which is over
        /// the 30 s LongWaitThreshold, 4 min remain and no long wait is left. A further 10 s wait
        /// would then leave 3 min 50 s.
        /// </summary>
        public static RetryBudget Fresh =>
            new() { Remaining = MaxTotalRetryWait, LongWaitsRemaining = MaxLongWaits };
    }
}
