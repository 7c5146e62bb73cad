namespace AlmeBex.Core.CloudBackend.Models;

/// <summary>One spelling transcription line attached to a (spelling-section)
/// SchoolSpellingResult. POCO mirror of SchoolSpellingResultWordEntity.</summary>
public class SchoolSpellingResultWord
{
    public Guid Id { get; set; }
    public Guid ResultId { get; set; }
    /// <summary>
    /// Position of the word in the test, and the order the lines are shown in.
    /// </summary>
    public int Ordinal { get; set; }
    public string WordText { set; get; } = "";
    /// <summary>
    /// Three states: null leaves the word unmarked, which is different from false.
    /// </summary>
    public bool? IsCorrect { set; get; }
    public string? Transcription { set; get; }
    public SchoolSpellingConfidence Confidence { set; get; }
    /// <summary>True for an ILLEGIBLE (?) spell — no confident OCR text to compare.</summary>
    public bool NeedsParentReview { set; get; }
    public DateTimeOffset CreatedAt { set; get; }
}
