using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Enrichment;
using AlmeBex.Core.Comprehension;

namespace AlmeBex.Core.CloudBackend.Comprehension;

/// <summary>
/// Calls the `comprehension-check` Edge Function - the
/// Native replica of AlmeBex's `editions/premium/reading/comprehension_service.py`,
/// moved into Supabase so it does not depend on the LLM gateway's
/// "voice gated until Ollama lands" placeholder body. Speaks JSON
/// directly to the Kong-fronted Edge Function:
/// `POST /functions/v1/comprehension-check` -> `{ questions: [...] }`.
/// </summary>
public sealed class EdgeFunctionComprehensionCheckService : IComprehensionCheckService
{
    private readonly EdgeFunctionClient _client;
    private readonly ILogger<EdgeFunctionComprehensionCheckService> _logger;

    public EdgeFunctionComprehensionCheckService(
        EdgeFunctionClient client,
        ILogger<EdgeFunctionComprehensionCheckService> logger)
    {
        _client = client;
        _logger = logger;
    }

    public async Task<IReadOnlyList<ComprehensionItem>> GenerateAsync(
        string text,
        string language,
        string uiLanguage,
        int? readingGrade = null,
        string? bookTitle = null,
        int questionCount = 3,
        CancellationToken ct = default)
    {
        // This service is a pure transport - no client-side cache.
        var request = new ComprehensionRequest
        {
            Text = text,
            Language = language,
            UiLanguage = uiLanguage,
            QuestionCount = questionCount,
            ReadingGrade = readingGrade,
            BookTitle = bookTitle,
        };

        var response = await _client.InvokeAsync<ComprehensionRequest, ComprehensionResponse>(
            EdgeFunctionClient.Functions.ComprehensionCheck,
            request,
            ct);

        var items = new List<ComprehensionItem>();
        // A null response or a null question list yields an empty result rather than an error.
        foreach (var q in response?.Questions ?? new List<QuestionDto>())
        {
            // Questions with a blank prompt or fewer than four options are dropped with a warning,
            // so the result can be shorter than questionCount, or empty.
            if (string.IsNullOrWhiteSpace(q.Prompt) || q.Options is not { Count: >= 4 })
            {
                _logger.LogWarning(
                    "comprehension-check returned malformed question (prompt_blank={Blank}, options={Count})",
                    string.IsNullOrWhiteSpace(q.Prompt),
                    q.Options?.Count ?? 0);
                continue;
            }
            // Prompt is non-null here because the blank check above passed. A missing or unknown
            // skill becomes Literal, and CorrectIndex passes through as received.
            items.Add(new ComprehensionItem
            {
                QuestionIndex = items.Count,
                Prompt = q.Prompt,
                Options = q.Options.ToArray(),
                CorrectIndex = q.CorrectIndex,
                Skill = Enum.TryParse<ComprehensionSkill>(q.Skill, true, out var skill) ? skill : default,
            });
        }
        return items;
    }

    // Wire-DTOs (private; the public ComprehensionItem is the contract).
    private sealed class ComprehensionRequest
    {
        public string Text { get; set; } = string.Empty;
        public string Language { get; set; } = string.Empty;
        public string UiLanguage { get; set; } = string.Empty;
        public int QuestionCount { get; set; }
        public int? ReadingGrade { get; set; }
        public string? BookTitle { get; set; }
    }

    private sealed class ComprehensionResponse
    {
        public List<QuestionDto>? Questions { get; set; }
    }

    private sealed class QuestionDto
    {
        public string? Prompt { get; set; }
        public List<string>? Options { get; set; }
        public int CorrectIndex { get; set; }
        public string? Skill { get; set; }
    }
}
