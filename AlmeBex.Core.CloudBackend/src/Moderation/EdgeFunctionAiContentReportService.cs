/*
 * Sends a user's report about AI-generated content to the "ai_content_reports" edge function and
 * hands back the reference string the function returns. SubmitAsync first checks that the backend
 * options are configured. It then flattens the typed arguments into a camelCase JSON request, with
 * each conversation turn reduced to a role and its text. EdgeFunctionClient carries that request,
 * and only the reference is taken from the reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using AlmeBex.Core.CloudBackend.Configuration;
using AlmeBex.Core.CloudBackend.Enrichment;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Moderation
{
    /// <summary>
    /// Submits an AI-content report to the ai_content_reports edge function and returns the
    /// reference it assigns.
    /// </summary>
    public sealed class EdgeFunctionAiContentReportService : IAiContentReportService
    {
        /// <summary>
        /// Both dependencies are injected and never replaced, so the configuration check and the
        /// HTTP path always come from the same instances.
        /// </summary>
        private readonly EdgeFunctionClient _client;
        private readonly CloudBackendOptions _options;

        public EdgeFunctionAiContentReportService(EdgeFunctionClient client, CloudBackendOptions options)
        {
            _client = client;
            _options = options;
        }

        public bool IsConfigured => _options.IsConfigured;

        /// <summary>
        /// The JsonPropertyName attributes fix the wire names in camelCase, whatever naming policy
        /// the client's serializer uses.
        /// </summary>
        private sealed class ReportRequest
        {
            [JsonPropertyName("surface")] public string? Surface { get; set; }
            [JsonPropertyName("reason")] public string? Reason { get; set; }
            [JsonPropertyName("reportedText")] public string? ReportedText { get; set; }
            [JsonPropertyName("note")] public string? Note { get; set; }
            [JsonPropertyName("conversationId")] public string? ConversationId { get; set; }
            /// <summary>
            /// A list of role/text pairs, where the role is "assistant" or "user" depending on
            /// AiReportContextTurn.IsAssistant.
            /// </summary>
            [JsonPropertyName("context")] public List<TurnDto>? Context { get; set; }
            [JsonPropertyName("appVersion")] public string? AppVersion { get; set; }
            [JsonPropertyName("platform")] public string? Platform { get; set; }
            [JsonPropertyName("uiLanguage")] public string? UiLanguage { get; set; }
        }

        private sealed class TurnDto
        {
            [JsonPropertyName("role")] public string? Role { get; set; }
            [JsonPropertyName("text")] public string? Text { get; set; }
        }

        /// <summary>
        /// Only Reference is read, so a reply that carries just a reportId makes SubmitAsync return
        /// an empty string.
        /// </summary>
        private sealed class ReportResponse
        {
            [JsonPropertyName("reportId")] public string? ReportId { get; set; }
            [JsonPropertyName("reference")] public string? Reference { get; set; }
        }

        /// <inheritdoc />
        public async Task<string> SubmitAsync(
            AiReportSurface surface,
            AiReportReason reason,
            string? reportedText,
            string? note,
            Guid? conversationId,
            IReadOnlyList<AiReportContextTurn> context,
            string appVersion,
            string platform,
            string? uiLanguage,
            CancellationToken ct = default)
        {
            // Checked before the request is built, so an unconfigured build throws without
            // touching the network.
            if (!IsConfigured)
            {
                throw new InvalidOperationException(
                    "Sign-in isn't configured for this build, so the report can't be sent.");
            }

            // A null conversationId stays null on the wire, while a value becomes its default Guid
            // string. The context list is enumerated here, so it must be non-null, though an empty
            // list is sent as [].
            var request = new ReportRequest
            {
                Surface = surface.ToWire(),
                Reason = reason.ToWire(),
                ReportedText = reportedText,
                Note = note,
                ConversationId = conversationId?.ToString(),
                Context = context.Select(t => new TurnDto
                {
                    Role = t.IsAssistant ? "assistant" : "user",
                    Text = t.Text
                }).ToList(),
                AppVersion = appVersion,
                Platform = platform,
                UiLanguage = uiLanguage
            };

            var response = await _client.InvokeAsync<ReportRequest, ReportResponse>("ai_content_reports", request, ct);
            // A missing reference comes back as "" rather than null, which keeps the non-nullable
            // return type.
            return response.Reference ?? "";
        }
    }
}
