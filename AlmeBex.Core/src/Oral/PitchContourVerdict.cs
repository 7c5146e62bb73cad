namespace AlmeBex.Core.Oral;

/// <summary>What the pitch of a spelling word's recording says about the word.</summary>
public enum PitchContourVerdict
{
    /// <summary>The tones were measured; the spelling verdict stands on the strokes.</summary>
    Misspelled,
    /// <summary>The measured tones do not match the word's tones.</summary>
    Mismatch,
    /// <summary>The word is not Mandarin, so tones are not judged.</summary>
    Unsupported,
    /// <summary>No pitch frame could be had.</summary>
    Unavailable,
    /// <summary>There was no recording to measure.</summary>
    NoAudio,
}
