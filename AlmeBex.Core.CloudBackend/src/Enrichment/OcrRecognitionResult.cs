namespace AlmeBex.Core.CloudBackend.Enrichment;

/// <summary>
/// A vision-OCR reading of a page image: the recognised text plus, when the
/// trustworthiness check (<c>almebex-ocr-recognize</c> → <c>ocrguard.ts</c>)
/// flagged the result and re-read it once, what was wrong. Warnings are
/// advisory — the text is always returned; the CALLER decides whether a
/// flagged reading is worth keeping (import shows a notice and lets the user
/// abandon; a background chapter read proceeds on the reader's truthful "not
/// read yet" rather than caching a reading it could not stand behind).
/// </summary>
public sealed record OcrRecognitionResult(
    string Text,
    IReadOnlyList<string> Warnings)
{
    public OcrRecognitionResult() : this("", NoWarnings) { }

    /// <summary>No suspicion — the model's first reading stood up clean.</summary>
    public static readonly IReadOnlyList<string> NoWarnings = Array.Empty<string>();

    /// <summary>Pinyin printed on the page, when the reading carries any.</summary>
    public string? PrintedPinyin { get; init; }
}
