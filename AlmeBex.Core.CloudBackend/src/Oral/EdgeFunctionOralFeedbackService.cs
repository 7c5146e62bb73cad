/*
 * Asks the "scale-oral-feedback" edge function to grade a spoken conversation and turns its reply
 * into typed feedback items. GetFeedbackAsync maps the request onto private wire classes and sends
 * them through EdgeFunctionClient. It parses each returned item's area and band strings into
 * enums, dropping items that can't be used. Any failure on that path is logged and turned into
 * OralFeedbackResult.Empty instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Enrichment;
using AlmeBex.Core.Oral;

namespace AlmeBex.Core.CloudBackend.Oral
{
    /// <summary>
    /// Calls the scale-oral-feedback edge function. Degrades to an empty result when the edge
    /// function fails or is unreachable, since the feedback is optional.
    /// </summary>
    public sealed class EdgeFunctionOralFeedbackService : IOralFeedbackService
    {
        private readonly EdgeFunctionClient _client;
        private readonly ILogger<EdgeFunctionOralFeedbackService> _logger;

        public EdgeFunctionOralFeedbackService(EdgeFunctionClient client, ILogger<EdgeFunctionOralFeedbackService> logger)
        {
            _client = client;
            _logger = logger;
        }

        /// <summary>
        /// These wire classes have no JsonPropertyName attributes, so their JSON names depend on
        /// the client's serializer options. Rung is sent as the enum's integer value.
        /// </summary>
        private sealed class Wire
        {
            public string? Language { get; set; }
            public string? UiLanguage { get; set; }
            public int Rung { get; set; }
            public string? Level { get; set; }
            public string? PageText { get; set; }
            public bool Picture { get; set; }
            public List<TurnWire>? Turns { get; set; }
        }
        /// <summary>
        /// Speaker is "assistant" or "learner", which differs from the "user" role used by the
        /// AI-content report.
        /// </summary>
        private sealed class TurnWire
        {
            public string? Speaker { get; set; }
            public string? Text { get; set; }
        }
        private sealed class Response
        {
            public List<ItemWire>? Feedback { get; set; }
            public string? Model { get; set; }
        }
        private sealed class ItemWire
        {
            public string? Area { get; set; }
            public string? Band { get; set; }
            public string? Evidence { get; set; }
        }

        /// <inheritdoc />
        public async Task<OralFeedbackResult> GetFeedbackAsync(OralFeedbackRequest request, CancellationToken ct = default)
        {
            // With no turns there is nothing to grade, so no call is made and an available but
            // empty result is returned.
            if (request.Turns.Count == 0) return new OralFeedbackResult([], Available: true);
            try
            {
                var wire = new Wire
                {
                    Language = request.Language,
                    UiLanguage = request.UiLanguage,
                    Rung = (int)request.Rung,
                    Level = request.Level,
                    PageText = request.PageText,
                    Picture = request.Picture,
                    Turns = request.Turns.Select(t => new TurnWire { Speaker = t.IsAssistant ? "assistant" : "learner", Text = t.Text }).ToList()
                };
                // Everything from here to the return sits inside the try, including cancellation
                // via ct, so a cancelled call also degrades to Empty.
                var response = await _client.InvokeAsync<Wire, Response>("scale-oral-feedback", wire, ct);
                if (response.Feedback is null || response.Feedback.Count == 0) return new OralFeedbackResult([], Available: true);
                // Items with an unrecognised area or a blank evidence string are dropped. An
                // unknown band is kept as NotApplicable. For example, the items (area "fluency",
                // band "AtRung", evidence "x") and (area "vocabulary", band "top", evidence "y")
                // yield just one item: Vocabulary, NotApplicable, "y".
                var items = response.Feedback.Select(i => (
                    Area: ParseArea(i.Area),
                    Band: ParseBand(i.Band),
                    Evidence: i.Evidence ?? "")).Where(t => t.Area is not null && t.Evidence.Length > 0)
                    .Select(t => new OralFeedbackItem(t.Area!.Value, t.Band, t.Evidence))
                    .ToList();
                return new OralFeedbackResult(items, Available: true, response.Model);
            }
            catch (Exception ex)
            {
                // Unlike the paths above, which build a result with Available: true, failures
                // return the shared Empty value.
                _logger.LogWarning(ex, "Oral conversation feedback scaling failed; degrading to empty.");
                return OralFeedbackResult.Empty;
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so "Vocabulary" or a null value yields null and
        /// the item is dropped.
        /// </summary>
        private static OralFeedbackArea? ParseArea(string? value) => value switch
        {
            "pronunciation" => OralFeedbackArea.Pronunciation,
            "vocabulary" => OralFeedbackArea.Vocabulary,
            "structure" => OralFeedbackArea.Structure,
            "coherence" => OralFeedbackArea.Coherence,
            "confidence" => OralFeedbackArea.Confidence,
            _ => null
        };

        /// <summary>
        /// Any other string, including null, maps to NotApplicable rather than rejecting the item.
        /// </summary>
        private static OralBand ParseBand(string? value) => value switch
        {
            "AboveRung" => OralBand.AboveRung,
            "AtRung" => OralBand.AtRung,
            "BelowRung" => OralBand.BelowRung,
            _ => OralBand.NotApplicable
        };
    }
}
