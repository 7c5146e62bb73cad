using AlmeBex.Core.Imaging;

namespace AlmeBex.ViewModels;

/// <summary>
/// One marked-up spelling worksheet ready for the teacher to
/// acknowledge: the resolved Spelling word (so the row shows the
/// TEXT, not an ID), the model's notes and component feedback, the
/// confidence readout, the AI's per-component mark, and the teacher
/// override surface — Notes §6. Bound row-by-row by the review
/// dialog's ListView.
/// </summary>
public sealed class SpellingReviewRow
{
    public Guid SubmissionId { get; init; }
    public string WordText { get; init; } = "";
    public string Notes { get; init; } = "";
    public bool HasNotes { get; init; }
    public string ComponentFeedback { get; init; } = "";
    public bool HasComponentFeedback { get; init; }
    public string ConfidenceText { get; init; } = "";
    public string AiMarkText { get; init; } = "";
    /// <summary>
    /// Only settable member, so the teacher's override can be written back; everything else is
    /// fixed when the row is built.
    /// </summary>
    public double OverrideMark { get; set; }

    // —— Source material (carried from the submission) ——
    public Guid SessionId { get; init; }
    public string? SheetUrl { get; init; }
    public CropRect? CropWindow { get; init; }
    /// <summary>
    /// Stored, not derived from CropWindow, so the builder must keep it in step, as with HasCrop
    /// and HasNotes.
    /// </summary>
    public bool HasWindow { get; init; }
    public string? CropUrl { get; init; }
    public bool HasCrop { get; init; }

    /// <summary>Image-device library names (Notes §9.3) — explicit
    /// ".jpg" suffix.</summary>
    public string WindowName => $"worksheet_{(SessionId != Guid.Empty ? SessionId : SubmissionId).ToString()[..8]}.jpg";
    /// <summary>
    /// Two rows for the same word get the same name.
    /// </summary>
    public string CropPhotoName => $"spelling_word_{WordText}.jpg";
}
