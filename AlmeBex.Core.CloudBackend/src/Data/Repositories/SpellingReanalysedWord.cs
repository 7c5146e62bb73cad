namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>Result of re-analysing one submitted spelling word.</summary>
public sealed record SpellingReanalysedWord(
	Guid SubmissionId,
	bool? IsCorrect,
	double? CorrectnessMark,
	string PenmanshipNotes,
	string ComponentFeedback,
	string Suggestion,
	string Confidence,
	bool NeedsParentReview,
	string? Transcription = null,
	double? CropX = null,
	double? CropY = null,
	double? CropW = null,
	double? CropH = null);
