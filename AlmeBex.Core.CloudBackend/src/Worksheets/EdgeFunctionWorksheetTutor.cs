/*
 * Sends a worksheet photo, optional OCR text, help style, UI language and the prior conversation
 * to a configured edge function, and returns the function's text reply. AskAsync packs its
 * arguments into an ExplainRequest, hands it to EdgeFunctionClient.InvokeAsync under the function
 * name from options, and unwraps the Reply from the ExplainResponse. The nested DTOs set the JSON
 * field names on the wire.
 */
using System.Text.Json.Serialization;
using AlmeBex.Core.CloudBackend.Configuration;
using AlmeBex.Core.CloudBackend.Enrichment;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Worksheets;

/// <summary>
/// Calls the server-held Anthropic key through the <c>explain-worksheet</c>
/// edge function (Dashboard → Edge Functions → Secrets → ANTHROPIC_API_KEY).
/// </summary>
public sealed class EdgeFunctionWorksheetTutor : IWorksheetTutorService
{
    private readonly EdgeFunctionClient _client;
    private readonly CloudBackendOptions _options;

    public EdgeFunctionWorksheetTutor(EdgeFunctionClient client, CloudBackendOptions options)
    {
        _client = client;
        _options = options;
    }

    /// <summary>
    /// Mirrors the options' configured flag; nothing else is checked here.
    /// </summary>
    public bool IsConfigured => _options.IsConfigured;

    public async Task<string> AskAsync(
        byte[] imageJpeg,
        string? ocrText,
        WorksheetHelpStyle helpStyle,
        string uiLanguage,
        IReadOnlyList<WorksheetMessage> history,
        CancellationToken ct = default)
    {
        // The bytes are sent as base64 with a fixed image/jpeg media type. Beginner maps to
        // "beginner" and every other style to "advanced". Each role is its enum name lowercased,
        // so a role named Assistant is sent as "assistant".
        var payload = new ExplainRequest
        {
            ImageBase64 = Convert.ToBase64String(imageJpeg),
            MediaType = "image/jpeg",
            OcrText = ocrText,
            HelpStyle = helpStyle == WorksheetHelpStyle.Beginner ? "beginner" : "advanced",
            UiLanguage = uiLanguage,
            History = history.Select(m => new TurnDto { Role = m.Role.ToString().ToLowerInvariant(), Content = m.Content }).ToList(),
        };

        // There is no try/catch, so any exception from the invocation or from cancellation reaches
        // the caller unchanged.
        var resp = await _client.InvokeAsync<ExplainRequest, ExplainResponse>(
            _options.EdgeFunction,
            payload,
            ct);
        return resp.Reply;
    }

    /// <summary>
    /// The JsonPropertyName strings are the contract with the edge function: renaming a C# property
    /// is harmless, but changing an attribute string changes the request.
    /// </summary>
    private sealed class ExplainRequest
    {
        [JsonPropertyName("imageBase64")] public string ImageBase64 { get; set; } = "";
        [JsonPropertyName("mediaType")]   public string MediaType { get; set; } = "image/jpeg";
        [JsonPropertyName("ocrText")]     public string? OcrText { get; set; }
        [JsonPropertyName("helpStyle")]   public string HelpStyle { get; set; } = "advanced";
        [JsonPropertyName("uiLanguage")]  public string UiLanguage { get; set; } = "en-US";
        [JsonPropertyName("history")]     public List<TurnDto> History { get; set; } = [];
    }

    private sealed class TurnDto
    {
        [JsonPropertyName("role")]    public string Role { get; set; } = "";
        [JsonPropertyName("content")] public string Content { get; set; } = "";
    }

    /// <summary>
    /// When the deserialized body has no reply field, the initializer leaves Reply as an empty
    /// string.
    /// </summary>
    private sealed class ExplainResponse
    {
        [JsonPropertyName("reply")] public string Reply { get; set; } = "";
    }
}
