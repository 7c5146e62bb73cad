using AlmeBex.Core.Spelling;

namespace AlmeBex.Core.CloudBackend.Models;

/// <summary>
/// One submission per word in a <see cref="SpellingSession"/>: blobs + normalized mark scale
/// (same as AiSpeaking scores) + feedback. POCO mirror of SpellingSubmissionEntity.
/// </summary>
public class SpellingSubmission
{
    public Guid Id { get; set; }
    public Guid SessionId { get; set; }
    public string WordText { set; get; } = "";
    public SpellingSubmissionKind Kind { get; set; }
    public string? BlobPath { set; get; }
    public string? CropBlobPath { set; get; }
    public string? OriginalBlobPath { set; get; }
    /// <summary>
    /// Four independent nullables; if any one is missing, HasCropWindow is false and the window is
    /// not used.
    /// </summary>
    public double? CropX { get; set; }
    public double? CropY { get; set; }
    public double? CropW { get; set; }
    public double? CropH { get; set; }

    /// <summary>True when CropX/Y/W/H are all set — DrawOnboard blind-scores the cropped
    /// SHEET row, else the per-attempt crop invariant; strokes always score the item.</summary>
    public bool HasCropWindow => CropX.HasValue && CropY.HasValue && CropW.HasValue && CropH.HasValue;

    public bool? IsCorrect { set; get; }
    /// <summary>
    /// ParentOverrideMark is kept in its own field, so this mark is never overwritten by a parent's
    /// value.
    /// </summary>
    public double? CorrectnessMark { set; get; }
    public string? Transcription { set; get; }
    public string? PenmanshipNotes { set; get; }
    public string? ComponentFeedback { set; get; }
    public string? Suggestions { set; get; }
    public string? Feedback { set; get; }

    /// <summary>EstimatedFromOcr is a desktop-only provenance signal — a kid reserve may not
    /// claim it (parents assert it).</summary>
    public SpellingConfidence? Confidence { set; get; }

    /// <summary>True on an ILLEGIBLE (?) attempt OR a confident false mark — both need a
    /// parent's eyes and read identically downstream.</summary>
    public bool NeedsParentReview { set; get; }

    /// <summary>LOCKED boundary constant: 0 &lt;= marks &lt;= 100. Parents only.</summary>
    public double? ParentOverrideMark { set; get; }

    /// <summary>
    /// Milliseconds. A speech span is SpeechEndMs minus SpeechStartMs, e.g. 1200 − 300 = 900 ms.
    /// </summary>
    public int? DurationMs { get; set; }
    public int? SpeechStartMs { get; set; }
    public int? SpeechEndMs { get; set; }

    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>Where the ink came from; ink written on a sheet starts with <see cref="InkSourceKind.SheetPrefix"/>.</summary>
    public string? InkSource { get; set; }
    public IReadOnlyList<SpellingScriptFile> ScriptFiles { get; set; } = [];

    /// <summary>The word this submission answers, with whether its mark still waits for a parent's check.</summary>
    public IReadOnlyList<SpellingWord> Words =>
        [new SpellingWord { WordText = WordText, NeedsReview = NeedsParentReview && ParentOverrideMark is null }];
}
