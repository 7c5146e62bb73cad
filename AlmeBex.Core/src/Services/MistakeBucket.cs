namespace AlmeBex.Core.Services;

/// <summary>How a tone mistake is narrated.</summary>
public enum MistakeBucket
{
    /// <summary>The text's own tone is corrected.</summary>
    ToneCorrection,

    /// <summary>The text is a two-syllable word and is narrated as the whole word.</summary>
    TwoSyllable,
}
