using System.Text.Json.Serialization;
using AlmeBex.Core.CloudBackend.Configuration;
using AlmeBex.Core.CloudBackend.Enrichment;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Composition;

/// <summary>
/// The composition checker over the shared <see cref="EdgeFunctionClient"/>: one of the two
/// production implementations of the assessment seam, the other being the in-process
/// deterministic one.
/// </summary>
/// <remarks>
/// <para><b>One more official route, added without becoming transport.</b> This assessor is a
/// consumer of the shared function channel, not a second implementation of it. The POST, the
/// headers, the timeout, the raw-body contract and the reporting-but-throwing error handling all
/// stay in <see cref="EdgeFunctionClient"/>; what this file adds is the composition route's own
/// request and response, because the language check is checker-only and does not belong on the
/// message function.</para>
///
/// <para><b>Deliberate asymmetry with <see cref="EdgeFunctionMessageEnricher"/>.</b> This
/// assessor THROWS, and the enricher does not. Composition feedback is not part of sending: the
/// parent clears a draft and moves on without it.</para>
/// </remarks>
public sealed partial class EdgeFunctionCompositionAssessor : ICompositionAssessor
{
	private readonly EdgeFunctionClient _client;
	private readonly CloudBackendOptions _options;

	public EdgeFunctionCompositionAssessor(EdgeFunctionClient client, CloudBackendOptions options)
	{
		_client = client;
		_options = options;
	}

	/// <summary>
	/// Readiness is the shared client's, so this assessor has no configuration of its own to check.
	/// </summary>
	public bool IsConfigured => _client.IsConfigured;
	public async Task<CompositionAssessment> AssessAsync(
		string language,
		string title,
		string confirmedTranscript,
		int schoolYear,
		int sheetCount,
		CancellationToken ct)
	{
		// Stage is always "composition", whatever the caller passes.
		var request = new AssessRequest
		{
			Stage = "composition",
			Language = language,
			Title = title,
			Transcript = confirmedTranscript,
			SchoolYear = schoolYear,
			SheetCount = sheetCount,
		};
		// Transport failures are not caught here, so they reach the caller, as the class remarks
		// require.
		var response = await _client.InvokeAsync<AssessRequest, AssessResponse>(
			_options.CompositionAssessmentPath, request, ct).ConfigureAwait(false);

		// A missing list counts as empty, and a finding without a category or an explanation is
		// dropped rather than failing the whole review; a missing excerpt becomes an empty string.
		var findings = (response.Findings ?? new List<FindingDto>())
			.Select(f => f.Category is null || f.Explanation is null
				? null
				: new CompositionFinding
				{
					Category = HandWrittenTranscript.ParseFindingCategory(f.Category),
					Excerpt = f.Excerpt ?? "",
					CharOffset = f.CharOffset ?? 0,
					Explanation = f.Explanation,
					Suggestion = f.Suggestion,
					ComponentFeedback = f.ComponentFeedback ?? "",
					Confidence = HandWrittenTranscript.ParseConfidence(f.Confidence),
				})
			.Where(f => f is not null).Cast<CompositionFinding>().ToList();

		var facts = response.Facts;

		// Summary and the parent-review flag default to empty and false, so a response with
		// nothing usable still yields an assessment whose HasAnything is false.
		return new CompositionAssessment(
			Summary: response.Summary ?? "",
			Findings: findings,
			Criteria: (response.Criteria ?? new List<CriterionDto>())
				.Where(c => c.Key is not null && c.State is not null)
				.Select(c => new CompositionCriterion(
					c.Key!,
					ParseState(c.State!),
					c.Note))
				.ToList(),
			Facts: facts is null
				? CompositionFacts.Empty
				: new CompositionFacts(
					facts.UnitCount ?? 0,
					facts.WrongCharacterCount ?? 0,
					facts.WrongPer100,
					facts.DescriptionSentenceCount ?? 0,
					response.WrongCharacterSuppressed == true),
			NeedsParentReview: response.NeedsParentReview == true);
	}

	private static CompositionCriterionState ParseState(string state) =>
		HandWrittenTranscript.ParseWire(state, CompositionCriterionState.NotSure);

	// Internal transport shapes; nothing here sends or persists a child's identity.
	private sealed class AssessRequest
	{
		public string? Stage { get; set; }
		public string? Language { get; set; }
		public string? Title { get; set; }
		public string? Transcript { get; set; }
		public int SchoolYear { get; set; }
		public int SheetCount { get; set; }
	}

	private sealed class AssessResponse
	{
		public string? Stage { get; set; }
		public string? Summary { get; set; }
		public List<FindingDto>? Findings { get; set; }
		public List<CriterionDto>? Criteria { get; set; }
		public FactsDto? Facts { get; set; }
		public bool? NeedsParentReview { get; set; }
		public bool? WrongCharacterSuppressed { get; set; }
		public string? Notes { get; set; }
	}

	private sealed class FindingDto
	{
		public string? Category { get; set; }
		public string? Excerpt { get; set; }
		public int? CharOffset { get; set; }
		public string? Explanation { get; set; }
		public string? Suggestion { get; set; }
		public string? ComponentFeedback { get; set; }
		public string? Confidence { get; set; }
	}

	private sealed class CriterionDto
	{
		public string? Key { get; set; }
		public string? State { get; set; }
		public string? Note { get; set; }
	}

	private sealed class FactsDto
	{
		public int? UnitCount { get; set; }
		public bool? CountsCharacters { get; set; }
		public int? WrongCharacterCount { get; set; }
		public double? WrongPer100 { get; set; }
		public int? DescriptionSentenceCount { get; set; }
	}
}
