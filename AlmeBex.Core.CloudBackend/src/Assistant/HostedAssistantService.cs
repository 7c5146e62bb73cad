/*
 * Talks to the hosted assistant endpoint at AssistantFunctionUrl through one shared static
 * HttpClient: it sends chat messages, uploads and downloads attachments, and lists, renames,
 * deletes and reloads conversations. Every public call first checks IsConfigured, then takes a
 * bearer token from the Supabase client's current session and adds the same option-driven header
 * set. All calls except SendAsync choose the operation with an action query parameter on that URL.
 * SendAsync and UploadAttachmentAsync also pass the consent gate before they build a request.
 * Failing status codes throw HttpRequestException, except in rename and delete, which return false
 * instead.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Supabase;
using AlmeBex.Core.CloudBackend.Configuration;
using AlmeBex.Core.Ai;

namespace AlmeBex.Core.CloudBackend.Assistant;

/// <summary>
/// Deserialized case-insensitively from the non-streaming JSON response; the streaming path builds
/// it itself, leaving ActionPlanJson null.
/// </summary>
public sealed record HostedAssistantReply(
    string ConversationId,
    string Reply,
    string? ActionPlanJson = null);

public sealed partial class HostedAssistantService : IHostedAssistantService
{
    // HttpClient is expensive to allocate; reuse a single instance for every
    // HTTPS call this service makes. Per-request token is supplied via header.
    private static readonly HttpClient Http = new()
    {
        DefaultRequestHeaders = { UserAgent = { new ProductInfoHeaderValue("AlmeBex-Desktop", "1.0") } },
    };
    /// <summary>
    /// Sent on every request this service makes, together with the bearer token.
    /// </summary>
    private const string SurfaceHeaderName = "X-Velbelor-Surface";
    private const string SurfaceValue = "almebex-app";

    /// <summary>
    /// Used for every response deserialization here; request bodies go through JsonContent.Create,
    /// which uses its own web defaults and does not read these options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private readonly Client _supabase;
    private readonly CloudBackendOptions _options;
    private readonly ILogger<HostedAssistantService> _logger;
    private readonly IAiConsentGate _aiConsent;
    /// <summary>
    /// Stored but not read by any of the shown methods.
    /// </summary>
    private readonly IAiConsentResolver? _aiConsentResolver;
    private readonly IAiConsentRefusalLog? _aiConsentRefusalLog;

    public HostedAssistantService(
        Client supabase,
        CloudBackendOptions options,
        ILogger<HostedAssistantService> logger,
        IAiConsentGate? aiConsent = null,
        IAiConsentResolver? aiConsentResolver = null,
        IAiConsentRefusalLog? aiConsentRefusalLog = null)
    {
        _supabase = supabase;
        _options = options;
        _logger = logger;
        // The fallback gives EnsureEndpointConsentAsync a gate it can call without a null check;
        // the refusal log stays nullable and is called with ?. instead.
        _aiConsent = aiConsent ?? NoopAiConsentGate.Instance;
        _aiConsentResolver = aiConsentResolver;
        _aiConsentRefusalLog = aiConsentRefusalLog;
    }

    /// <summary>
    /// Checks only that a URL is present, not that it is reachable; every public method checks this
    /// first and throws InvalidOperationException when it is false.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrEmpty(_options.AssistantFunctionUrl);

    [LoggerMessage(EventId = 4810, Level = LogLevel.Warning,
        Message = "Assistant gateway call failed.")]
    private partial void LogGatewayFailed(Exception ex);

    /// <summary>
    /// JSON body of the rename call; the conversation id travels in the query string, not here.
    /// </summary>
    private sealed class RenameRequest
    {
        public string Title { get; set; } = string.Empty;
    }

    /// <summary>
    /// Serialized as the JSON body of a chat request. Mode, ClientActions and DeviceContext are
    /// also sent as headers by SendAsync, so both copies carry the same values.
    /// </summary>
    private sealed class ChatRequest
    {
        public string? ConversationId { get; set; }
        public string Message { get; set; } = string.Empty;
        public string[]? AttachmentIds { get; set; }
        public string? Mode { get; set; }
        public string? ClientActions { get; set; }
        public string? DeviceContext { get; set; }
    }

    /// <summary>
    /// Reads the session already held by the Supabase client and never refreshes it; an absent
    /// session or an empty token throws, so each call fails before any HTTP request is sent.
    /// </summary>
    private string GetAccessToken()
    {
        var session = _supabase.Auth.CurrentSession;
        if (session is null || string.IsNullOrEmpty(session.AccessToken))
        {
            throw new InvalidOperationException(
                "Not signed in to Velbelor. Sign in with a Velbelor account to use the Hosted Assistant.");
        }
        return session.AccessToken;
    }

    /// <summary>
    /// Asks the gate whether cloud processing is allowed, passing the token, anon key and project
    /// URL. A refusal is logged, recorded and raised as AiConsentRequiredException. Any other
    /// failure is also turned into that exception, including the sign-in failure from
    /// GetAccessToken. So a signed-out user calling SendAsync gets a consent exception, not the
    /// "Not signed in" message.
    /// </summary>
    private async Task EnsureEndpointConsentAsync(CancellationToken ct)
    {
        try
        {
            var accessToken = GetAccessToken();
            var decision = await _aiConsent.EnsureCloudProcessingAllowedAsync(
                accessToken,
                _options.Supabase.AnonKey,
                _options.Supabase.Url,
                ct);

            if (decision.IsAllowed)
            {
                return;
            }

            _logger.LogWarning($"[Assistant] Refusing AI request because endpoint consent is not allowed. Status={decision.Outcome}.");
            _aiConsentRefusalLog?.RecordRefusal(
                AiConsentFeature.CloudGlobal,
                "assistant_request_consent_block",
                "blocked_cloud_global",
                decision);
            throw new AiConsentRequiredException(AiConsentPromptKind.CloudEndpoint, decision);
        }
        catch (AiConsentRequiredException)
        {
            // Rethrown unchanged so the catch-all below does not replace the gate's real decision
            // with a generic ConsentMissing one.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"[Assistant] Consent gate failed before request: {ex.GetType().Name}: {ex.Message}");
            _aiConsentRefusalLog?.RecordRefusal(
                AiConsentFeature.CloudGlobal,
                "assistant_request_consent_exception",
                "blocked_cloud_global",
                errorCode: ex.GetType().Name);
            // Reports the failure as a ConsentMissing, not-allowed decision, so the caller sees a
            // consent prompt instead of the underlying exception.
            throw new AiConsentRequiredException(
                AiConsentPromptKind.CloudEndpoint,
                new AiConsentDecision(AiGateOutcome.ConsentMissing, false));
        }
    }

    /// <summary>
    /// Validates its input, passes consent, then POSTs a JSON body to the bare function URL with no
    /// action query. When onDelta is given, the reply is read as streamed plain text; otherwise one
    /// JSON HostedAssistantReply is parsed. A null conversationId is passed through to the body as
    /// null.
    /// </summary>
    public async Task<HostedAssistantReply> SendAsync(
        string? conversationId,
        string message,
        string? mode = null,
        IProgress<string>? onDelta = null,
        CancellationToken ct = default,
        string? clientActions = null,
        string? deviceContext = null,
        IReadOnlyList<string>? attachmentIds = null)
    {
        if (!IsConfigured)
        {
            throw new InvalidOperationException("Hosted assistant is not configured for this build.");
        }

        // A whitespace-only message is rejected before the consent gate or the network is touched.
        if (string.IsNullOrWhiteSpace(message))
        {
            throw new ArgumentException("Message cannot be empty.", nameof(message));
        }

        await EnsureEndpointConsentAsync(ct);

        // Fetched again here because the gate's token is local to EnsureEndpointConsentAsync;
        // consent runs first, so a signed-out user gets the consent exception before reaching this
        // line.
        var accessToken = GetAccessToken();

        _logger.LogInformation($"[Assistant] Sending message. Existing conversation: {!string.IsNullOrEmpty(conversationId)}. Attachments: {attachmentIds?.Count ?? 0}. Streaming: {onDelta is not null}.");

        using var request = new HttpRequestMessage(HttpMethod.Post, _options.AssistantFunctionUrl);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Headers.Add(SurfaceHeaderName, SurfaceValue);
        // The anon key goes out under two header names, and only when it is non-empty. The
        // optional rollout, experiment, cohort and variant headers below are added only when their
        // options are set; each other method repeats this same header block.
        if (!string.IsNullOrEmpty(_options.Supabase.AnonKey))
        {
            request.Headers.Add("apikey", _options.Supabase.AnonKey);
            request.Headers.Add("x-supabase-api-key", _options.Supabase.AnonKey);
        }
        if (_options.AiRolloutChannel is not null)
        {
            request.Headers.Add("X-Velbelor-AI-Rollout", _options.AiRolloutChannel);
        }
        if (_options.ClientExperimentKey is not null)
        {
            request.Headers.Add("X-Velbelor-Client-Experiment", _options.ClientExperimentKey);
        }
        if (_options.UserExperimentCohortPercent is int experimentCohort)
        {
            // The cohort is formatted with the invariant culture and no grouping, so 37 becomes
            // "37" and -5 becomes "-5", whatever the machine's locale.
            request.Headers.Add("X-VelbelorUserExperiment-Cohort", experimentCohort.ToString("0", System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
        }
        if (_options.MobilePackVariant is not null)
        {
            request.Headers.Add("X-Velbelor-Client-Variant", _options.MobilePackVariant);
        }
        if (!string.IsNullOrEmpty(mode)) request.Headers.Add("x-velbelor-mode", mode);
        // The value is percent-encoded so it stays a valid header value; for example {"a":1} is
        // sent as %7B%22a%22%3A1%7D. The JSON body below carries the unescaped text.
        if (!string.IsNullOrEmpty(clientActions)) request.Headers.Add("X-Velbelor-Client-Actions", Uri.EscapeDataString(clientActions));
        if (!string.IsNullOrEmpty(deviceContext)) request.Headers.Add("X-Velbelor-Device-Context", Uri.EscapeDataString(deviceContext));

        // An empty or null attachment list is serialized as null, not as an empty array. The list
        // is copied to an array so the body does not hold the caller's list.
        request.Content = JsonContent.Create(new ChatRequest
        {
            ConversationId = conversationId,
            Message = message,
            AttachmentIds = attachmentIds is null || attachmentIds.Count == 0 ? null : attachmentIds.ToArray(),
            Mode = mode,
            ClientActions = clientActions,
            DeviceContext = deviceContext,
        });

        // ResponseHeadersRead returns once the headers arrive, so the streaming path can report
        // text while the body is still downloading. The status is checked before any of the body
        // is read.
        using var response = await Http.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            ct);

        if (!response.IsSuccessStatusCode)
        {
            // The full error body goes only to the log; the thrown message carries just the status
            // code, while StatusCode is set on the exception for callers.
            var errorBody = await response.Content.ReadAsStringAsync(ct);
            _logger.LogWarning($"[Assistant] Edge Function error {(int)response.StatusCode}: {errorBody}");
            throw new HttpRequestException(
                $"The Velbelor assistant is unavailable right now (status {(int)response.StatusCode}). Please try again later.",
                inner: null,
                statusCode: response.StatusCode);
        }

        // With a progress sink, the body is treated as raw text rather than JSON, so no
        // ActionPlanJson or server conversation id is parsed from it.
        if (onDelta is not null)
        {
            return await ReadPlainTextStreamAsync(response, conversationId, onDelta, ct);
        }

        var responseJson = await response.Content.ReadAsStringAsync(ct);
        // Logs at most the first 160 characters of the raw body: a 500-character body logs 160
        // characters, and a 40-character one logs all 40.
        _logger.LogInformation($"[Assistant] Raw response keys: {responseJson[..Math.Min(160, responseJson.Length)]}");

        // A JSON body that is literally null deserializes to null and throws here; a reply object
        // whose Reply is empty or missing is rejected just below.
        var result = JsonSerializer.Deserialize<HostedAssistantReply>(responseJson, Json)
            ?? throw new InvalidOperationException("Invalid response from assistant.");

        if (string.IsNullOrEmpty(result.Reply))
        {
            throw new InvalidOperationException("The assistant returned an empty reply.");
        }

        return result;
    }

    /// <summary>
    /// Reads decoded text in pieces of up to 256 characters, reporting each piece as soon as it is
    /// read and appending it to the full reply. Piece boundaries depend on the reader, not on words
    /// or tokens. The conversation id returned is the caller's, or "" when none was given, because
    /// nothing in the stream is parsed for one.
    /// </summary>
    private async Task<HostedAssistantReply> ReadPlainTextStreamAsync(
        HttpResponseMessage response,
        string? conversationId,
        IProgress<string> onDelta,
        CancellationToken ct)
    {
        var reply = new System.Text.StringBuilder();
        var buffer = new char[256];

        var stream = await response.Content.ReadAsStreamAsync(ct);
        // Disposing the reader also disposes the response stream. StreamReader keeps partial
        // multibyte characters between reads, so a character split across network chunks is not
        // garbled.
        using var reader = new StreamReader(stream);
        int read;
        while ((read = await reader.ReadAsync(buffer.AsMemory(), ct)) > 0)
        {
            var chunk = new string(buffer, 0, read);
            reply.Append(chunk);
            onDelta.Report(chunk);
        }

        return new HostedAssistantReply(
            ConversationId: conversationId ?? "",
            Reply: reply.ToString());
    }

    /// <summary>
    /// No consent check here. The body is read before the status check so a failure can be logged
    /// with it. A literal null body yields an empty list, and limit is sent as given without
    /// validation.
    /// </summary>
    public async Task<IReadOnlyList<HostedConversationSummary>> ListConversationsAsync(int limit, CancellationToken ct)
    {
        if (!IsConfigured)
        {
            throw new InvalidOperationException("Hosted assistant is not configured for this build.");
        }

        var accessToken = GetAccessToken();
        var url = _options.AssistantFunctionUrl!.TrimEnd('/');

        using var request = new HttpRequestMessage(HttpMethod.Get, $"{url}/?action=list&limit={limit}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Headers.Add(SurfaceHeaderName, SurfaceValue);
        if (!string.IsNullOrEmpty(_options.Supabase.AnonKey))
        {
            request.Headers.Add("apikey", _options.Supabase.AnonKey);
            request.Headers.Add("x-supabase-api-key", _options.Supabase.AnonKey);
        }
        if (_options.AiRolloutChannel is not null)
        {
            request.Headers.Add("X-Velbelor-AI-Rollout", _options.AiRolloutChannel);
        }
        if (_options.ClientExperimentKey is not null)
        {
            request.Headers.Add("X-Velbelor-Client-Experiment", _options.ClientExperimentKey);
        }
        if (_options.UserExperimentCohortPercent is int experimentCohort)
        {
            request.Headers.Add("X-VelbelorUserExperiment-Cohort", experimentCohort.ToString("0", System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
        }
        if (_options.MobilePackVariant is not null)
        {
            request.Headers.Add("X-Velbelor-Client-Variant", _options.MobilePackVariant);
        }

        using var response = await Http.SendAsync(request, ct);
        var body = await response.Content.ReadAsStringAsync(ct);

        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning($"[Assistant] List error {(int)response.StatusCode}: {body}");
            throw new HttpRequestException(
                $"Could not load past conversations (status {(int)response.StatusCode}).",
                inner: null,
                statusCode: response.StatusCode);
        }

        var conversations = JsonSerializer.Deserialize<List<HostedConversationSummary>>(body, Json)
            ?? [];
        _logger.LogInformation($"[Assistant] Listed {conversations.Count} conversations.");
        return conversations;
    }

    /// <summary>
    /// Posts the new title as a JSON body and reports only whether the status code was a success;
    /// the response body is never read. HTTP failures return false, while transport errors and
    /// cancellation still throw from SendAsync.
    /// </summary>
    public async Task<bool> RenameConversationAsync(string conversationId, string title, CancellationToken ct)
    {
        if (!IsConfigured)
        {
            throw new InvalidOperationException("Hosted assistant is not configured for this build.");
        }

        var accessToken = GetAccessToken();
        var url = _options.AssistantFunctionUrl!.TrimEnd('/');

        using var request = new HttpRequestMessage(HttpMethod.Post,
            $"{url}/?action=rename&conversationId={Uri.EscapeDataString(conversationId)}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Headers.Add(SurfaceHeaderName, SurfaceValue);
        if (!string.IsNullOrEmpty(_options.Supabase.AnonKey))
        {
            request.Headers.Add("apikey", _options.Supabase.AnonKey);
            request.Headers.Add("x-supabase-api-key", _options.Supabase.AnonKey);
        }
        if (_options.AiRolloutChannel is not null)
        {
            request.Headers.Add("X-Velbelor-AI-Rollout", _options.AiRolloutChannel);
        }
        if (_options.ClientExperimentKey is not null)
        {
            request.Headers.Add("X-Velbelor-Client-Experiment", _options.ClientExperimentKey);
        }
        if (_options.UserExperimentCohortPercent is int experimentCohort)
        {
            request.Headers.Add("X-VelbelorUserExperiment-Cohort", experimentCohort.ToString("0", System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
        }
        if (_options.MobilePackVariant is not null)
        {
            request.Headers.Add("X-Velbelor-Client-Variant", _options.MobilePackVariant);
        }

        request.Content = JsonContent.Create(new RenameRequest { Title = title });

        using var response = await Http.SendAsync(request, ct);
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// Same shape as rename but with the DELETE verb and no body; the result is only the success
    /// status of the response.
    /// </summary>
    public async Task<bool> DeleteConversationAsync(string conversationId, CancellationToken ct)
    {
        if (!IsConfigured)
        {
            throw new InvalidOperationException("Hosted assistant is not configured for this build.");
        }

        var accessToken = GetAccessToken();
        var url = _options.AssistantFunctionUrl!.TrimEnd('/');

        using var request = new HttpRequestMessage(
            HttpMethod.Delete,
            $"{url}/?action=delete&conversationId={Uri.EscapeDataString(conversationId)}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Headers.Add(SurfaceHeaderName, SurfaceValue);
        if (!string.IsNullOrEmpty(_options.Supabase.AnonKey))
        {
            request.Headers.Add("apikey", _options.Supabase.AnonKey);
            request.Headers.Add("x-supabase-api-key", _options.Supabase.AnonKey);
        }
        if (_options.AiRolloutChannel is not null)
        {
            request.Headers.Add("X-Velbelor-AI-Rollout", _options.AiRolloutChannel);
        }
        if (_options.ClientExperimentKey is not null)
        {
            request.Headers.Add("X-Velbelor-Client-Experiment", _options.ClientExperimentKey);
        }
        if (_options.UserExperimentCohortPercent is int experimentCohort)
        {
            request.Headers.Add("X-VelbelorUserExperiment-Cohort", experimentCohort.ToString("0", System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
        }
        if (_options.MobilePackVariant is not null)
        {
            request.Headers.Add("X-Velbelor-Client-Variant", _options.MobilePackVariant);
        }

        using var response = await Http.SendAsync(request, ct);
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// Requires consent like SendAsync. The whole file is read into memory synchronously, so
    /// a missing or locked file throws before any request is made.
    /// </summary>
    public async Task<HostedUploadResult> UploadAttachmentAsync(string filePath, string? conversationId, CancellationToken ct)
    {
        if (!IsConfigured)
        {
            throw new InvalidOperationException("Hosted assistant is not configured for this build.");
        }

        await EnsureEndpointConsentAsync(ct);

        var accessToken = GetAccessToken();
        var url = _options.AssistantFunctionUrl!.TrimEnd('/');
        // The conversationId parameter is left out entirely when the id is null or empty, rather
        // than sent with an empty value.
        var query = string.IsNullOrEmpty(conversationId)
            ? "?action=upload"
            : $"?action=upload&conversationId={Uri.EscapeDataString(conversationId)}";

        var fileName = Path.GetFileName(filePath);
        var bytes = File.ReadAllBytes(filePath);

        using var form = new MultipartFormDataContent();
        var fileContent = new ByteArrayContent(bytes);
        // The part's content type comes only from the file extension, through MimeFromPath, not
        // from the file's bytes.
        fileContent.Headers.ContentType = new MediaTypeHeaderValue(MimeFromPath(filePath));
        // The multipart field is named "file" and carries the local file name without its
        // directory.
        form.Add(fileContent, "file", fileName);

        using var request = new HttpRequestMessage(HttpMethod.Post, url + query);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Headers.Add(SurfaceHeaderName, SurfaceValue);
        if (!string.IsNullOrEmpty(_options.Supabase.AnonKey))
        {
            request.Headers.Add("apikey", _options.Supabase.AnonKey);
            request.Headers.Add("x-supabase-api-key", _options.Supabase.AnonKey);
        }
        if (_options.AiRolloutChannel is not null)
        {
            request.Headers.Add("X-Velbelor-AI-Rollout", _options.AiRolloutChannel);
        }
        if (_options.ClientExperimentKey is not null)
        {
            request.Headers.Add("X-Velbelor-Client-Experiment", _options.ClientExperimentKey);
        }
        if (_options.UserExperimentCohortPercent is int experimentCohort)
        {
            request.Headers.Add("X-VelbelorUserExperiment-Cohort", experimentCohort.ToString("0", System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
        }
        if (_options.MobilePackVariant is not null)
        {
            request.Headers.Add("X-Velbelor-Client-Variant", _options.MobilePackVariant);
        }

        request.Content = form;

        using var response = await Http.SendAsync(request, ct);
        var body = await response.Content.ReadAsStringAsync(ct);

        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning($"[Assistant] Upload error {(int)response.StatusCode}: {body}");
            throw new HttpRequestException(
                $"Upload failed (status {(int)response.StatusCode}).",
                inner: null,
                statusCode: response.StatusCode);
        }

        // Parsed case-insensitively; a literal null body throws. The log line below prints a fixed
        // "ConversationId set" without checking the value.
        var result = JsonSerializer.Deserialize<HostedUploadResult>(body, Json)
            ?? throw new InvalidOperationException("Invalid upload response from Velbelor.");

        _logger.LogInformation($"[Assistant] Upload accepted: ConversationId set, {result.Attachments.Count} attachment(s).");
        return result;
    }

    /// <summary>
    /// No consent check here. The whole body is buffered into memory, and unlike the other calls
    /// the error body is not read or logged.
    /// </summary>
    public async Task<HostedAttachmentContent> DownloadAttachmentAsync(string conversationId, string attachmentId, CancellationToken ct)
    {
        if (!IsConfigured)
        {
            throw new InvalidOperationException("Hosted assistant is not configured for this build.");
        }

        var accessToken = GetAccessToken();
        // The URL ends with "/" here, so the query is appended directly, giving the same
        // "/?action=" shape as the other calls.
        var url = _options.AssistantFunctionUrl!.TrimEnd('/') + "/";

        using var request = new HttpRequestMessage(
            HttpMethod.Get,
            $"{url}?action=attachment&conversationId={Uri.EscapeDataString(conversationId)}&attachmentId={Uri.EscapeDataString(attachmentId)}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Headers.Add(SurfaceHeaderName, SurfaceValue);
        if (!string.IsNullOrEmpty(_options.Supabase.AnonKey))
        {
            request.Headers.Add("apikey", _options.Supabase.AnonKey);
            request.Headers.Add("x-supabase-api-key", _options.Supabase.AnonKey);
        }
        if (_options.AiRolloutChannel is not null)
        {
            request.Headers.Add("X-Velbelor-AI-Rollout", _options.AiRolloutChannel);
        }
        if (_options.ClientExperimentKey is not null)
        {
            request.Headers.Add("X-Velbelor-Client-Experiment", _options.ClientExperimentKey);
        }
        if (_options.UserExperimentCohortPercent is int experimentCohort)
        {
            request.Headers.Add("X-VelbelorUserExperiment-Cohort", experimentCohort.ToString("0", System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
        }
        if (_options.MobilePackVariant is not null)
        {
            request.Headers.Add("X-Velbelor-Client-Variant", _options.MobilePackVariant);
        }

        using var response = await Http.SendAsync(request, ct);

        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning($"[Assistant] Attachment fetch error {(int)response.StatusCode}.");
            throw new HttpRequestException(
                $"Could not load attachment (status {(int)response.StatusCode}).",
                inner: null,
                statusCode: response.StatusCode);
        }

        // A missing Content-Type falls back to application/octet-stream.
        var mime = response.Content.Headers.ContentType?.MediaType ?? "application/octet-stream";
        // Surrounding quotes are trimmed from the Content-Disposition file name; without that
        // header the attachment id is used as the name.
        var fileName = response.Content.Headers.ContentDisposition?.FileName?.Trim('"') ?? attachmentId;
        var bytes = await response.Content.ReadAsByteArrayAsync(ct);

        return new HostedAttachmentContent(bytes, fileName, mime);
    }

    /// <summary>
    /// Loads the turns for one conversation and turns each message into a HostedConversationTurn
    /// with its text and attachment metadata; a failing status throws with the body logged.
    /// </summary>
    public async Task<IReadOnlyList<HostedConversationTurn>> GetConversationAsync(string conversationId, CancellationToken ct)
    {
        if (!IsConfigured)
        {
            throw new InvalidOperationException("Hosted assistant is not configured for this build.");
        }

        var accessToken = GetAccessToken();
        var url = _options.AssistantFunctionUrl!.TrimEnd('/');

        using var request = new HttpRequestMessage(HttpMethod.Get, $"{url}/?action=history&conversationId={Uri.EscapeDataString(conversationId)}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Headers.Add(SurfaceHeaderName, SurfaceValue);
        if (!string.IsNullOrEmpty(_options.Supabase.AnonKey))
        {
            request.Headers.Add("apikey", _options.Supabase.AnonKey);
            request.Headers.Add("x-supabase-api-key", _options.Supabase.AnonKey);
        }
        if (_options.AiRolloutChannel is not null)
        {
            request.Headers.Add("X-Velbelor-AI-Rollout", _options.AiRolloutChannel);
        }
        if (_options.ClientExperimentKey is not null)
        {
            request.Headers.Add("X-Velbelor-Client-Experiment", _options.ClientExperimentKey);
        }
        if (_options.UserExperimentCohortPercent is int experimentCohort)
        {
            request.Headers.Add("X-VelbelorUserExperiment-Cohort", experimentCohort.ToString("0", System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
        }
        if (_options.MobilePackVariant is not null)
        {
            request.Headers.Add("X-Velbelor-Client-Variant", _options.MobilePackVariant);
        }

        using var response = await Http.SendAsync(request, ct);
        var body = await response.Content.ReadAsStringAsync(ct);

        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning($"[Assistant] History error {(int)response.StatusCode}: {body}");
            throw new HttpRequestException(
                $"Could not load conversation history (status {(int)response.StatusCode}).",
                inner: null,
                statusCode: response.StatusCode);
        }

        using var doc = JsonDocument.Parse(body);
        var turns = new List<HostedConversationTurn>();

        // Accepts either an object with a "messages" array or a bare array at the root. An object
        // without "messages", or a non-array "messages", makes EnumerateArray throw.
        var messagesArray = doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("messages", out var messagesEl)
            ? messagesEl
            : doc.RootElement;

        foreach (var message in messagesArray.EnumerateArray())
        {
            // "role" is required: GetProperty throws KeyNotFoundException when a message lacks it,
            // failing the whole load.
            var role = message.GetProperty("role").GetString() ?? "";
            var text = ExtractTextContent(message);
            var attachments = ExtractAttachments(message);
            turns.Add(new HostedConversationTurn(role, text, attachments));
        }

        _logger.LogInformation($"[Assistant] Loaded {turns.Count} turns from history.");
        return turns;
    }

    /// <summary>
    /// A string content is returned as is; for an array, only the first block typed "text" counts.
    /// For [{"type":"image"},{"type":"text","text":"hi"},{"type":"text","text":"there"}] the result
    /// is "hi". Any other shape gives "".
    /// </summary>
    private static string ExtractTextContent(JsonElement message)
    {
        if (message.TryGetProperty("content", out var content))
        {
            if (content.ValueKind == JsonValueKind.String)
                return content.GetString() ?? "";
            if (content.ValueKind == JsonValueKind.Array)
            {
                foreach (var block in content.EnumerateArray())
                {
                    if (block.TryGetProperty("type", out var type) && type.GetString() == "text")
                        return block.GetProperty("text").GetString() ?? "";
                }
            }
        }
        return "";
    }

    /// <summary>
    /// Missing id, name or kind become "" and a missing size becomes 0, but a non-numeric size
    /// makes GetInt64 throw. Mime and Readable keep their defaults (null and true), so IsImage
    /// relies only on kind for these turns.
    /// </summary>
    private static IReadOnlyList<HostedAttachment> ExtractAttachments(JsonElement message)
    {
        var list = new List<HostedAttachment>();
        if (!message.TryGetProperty("attachments", out var atts)) return list;
        if (atts.ValueKind != JsonValueKind.Array) return list;

        foreach (var att in atts.EnumerateArray())
        {
            var id = att.TryGetProperty("id", out var idEl) ? idEl.GetString() ?? "" : "";
            var name = att.TryGetProperty("name", out var nameEl) ? nameEl.GetString() ?? "" : "";
            var size = att.TryGetProperty("size", out var sizeEl) ? sizeEl.GetInt64() : 0L;
            var kind = att.TryGetProperty("kind", out var kindEl) ? kindEl.GetString() ?? "" : "";
            list.Add(new HostedAttachment(id, name, size, kind));
        }
        return list;
    }

    // Content-type from filename extension. Used when uploading attachments.
    private static string MimeFromPath(string filePath)
    {
        // The extension is lowercased first, so "PHOTO.JPG" maps to image/jpeg; a path with no
        // extension or an unlisted one maps to application/octet-stream.
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        return ext switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".bmp" => "image/bmp",
            ".pdf" => "application/pdf",
            ".txt" => "text/plain",
            ".md" => "text/markdown",
            _ => "application/octet-stream",
        };
    }
}
