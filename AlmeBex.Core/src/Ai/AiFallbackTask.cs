namespace AlmeBex.Core.Ai;

/// <summary>Which kind of work fell back to another engine.</summary>
public enum AiFallbackTask
{
    Transcription,
    Ocr,
    Translation,
    Feedback,
}
