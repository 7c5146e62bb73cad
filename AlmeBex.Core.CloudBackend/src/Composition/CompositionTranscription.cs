namespace AlmeBex.Core.CloudBackend.Composition;

/// <summary>
/// One page's share of a transcription, kept per page rather than folded away, so the
/// per-page diagnostics still exist once the draft is a single combined text.
/// </summary>
public sealed record CompositionPageTranscript(
	int? PageNumber,
	string Text,
	string Confidence,
	string? Notes);

/// <summary>
/// The verbatim passage read off the scanned sheets: the single shared input for both the
/// displayed transcription and the review, so the two can never disagree.
/// </summary>
/// <remarks>
/// <para>
/// It is a scaffold, not a grade: it carries no findings and no corrected copy. It exists so
/// that, before anything is sent anywhere, the parent can read and correct exactly what the
/// system would mark.
/// </para>
/// </remarks>
public sealed record CompositionTranscription(
	IReadOnlyList<CompositionPageTranscript> Pages,
	string Transcript,
	int UnitCount,
	bool OrderUncertain,
	string? Notes)
{
	/// <summary>No sheets, nothing to transcribe: a placeholder rather than a null.</summary>
	public static readonly CompositionTranscription Empty = new(
		Pages: Array.Empty<CompositionPageTranscript>(),
		Transcript: "",
		UnitCount: 0,
		OrderUncertain: false,
		Notes: null);

	/// <summary>The function's stage that produced this reading ("transcribe").</summary>
	public string Stage { get; init; } = "transcribe";

	/// <summary>The language the function read the sheets in, when it said.</summary>
	public string? Language { get; init; }

	/// <summary>True when there is text to show, so a caller can skip an empty draft.</summary>
	public bool HasText => Transcript.Length > 0;
}
