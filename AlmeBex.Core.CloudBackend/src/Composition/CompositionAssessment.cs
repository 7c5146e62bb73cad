using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Composition;

/// <summary>
/// The checker's review of one composition, as the parent reads it. Everything here is the
/// backend system's view, expressed in its own language, and nothing here grades the child.
/// </summary>
public sealed record CompositionAssessment(
	string Summary,
	IReadOnlyList<CompositionFinding> Findings,
	IReadOnlyList<CompositionCriterion> Criteria,
	CompositionFacts Facts,
	bool NeedsParentReview)
{
	/// <summary>Nothing for a parent to read, which is the case before a review has run.</summary>
	public static readonly CompositionAssessment Empty = new(
		Summary: "",
		Findings: Array.Empty<CompositionFinding>(),
		Criteria: Array.Empty<CompositionCriterion>(),
		Facts: CompositionFacts.Empty,
		NeedsParentReview: false);

	/// <summary>True when there is anything at all to show, so a caller can skip an empty card.</summary>
	public bool HasAnything =>
		Summary.Length > 0
			|| Findings.Count > 0
			|| Criteria.Count > 0
			|| Facts.UnitCount > 0;
}
