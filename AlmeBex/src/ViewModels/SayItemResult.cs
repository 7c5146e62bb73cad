using System.Collections.Generic;

namespace AlmeBex.ViewModels;

/// <summary>
/// Display data for one heard character.
/// </summary>
public sealed class SayItemResult
{
    public required string Text { get; init; }
    public string? Pinyin { get; init; }
    /// <summary>
    /// Empty strings count as missing, the same as null; the other Has flags follow this rule.
    /// </summary>
    public bool HasPinyin => !string.IsNullOrEmpty(Pinyin);
    public string? English { get; init; }
    public bool HasEnglish => !string.IsNullOrEmpty(English);

    /// <summary>
    /// Required like Text and VerdictEmoji, so every initialiser must set all three.
    /// </summary>
    public required bool IsCorrect { get; init; }
    public required string VerdictEmoji { get; init; }
    public double AlignmentPct { get; init; }
    public int Points { get; init; }

    /// <summary>What the child said — shown when the match was wrong.</summary>
    public string? WhatYouSaid { get; init; }
    public bool HasWhatYouSaid => !string.IsNullOrEmpty(WhatYouSaid);

    /// <summary>Tone observations for this character.</summary>
    public IReadOnlyList<string> ToneNotes { get; init; } = [];
    /// <summary>
    /// False by default, since ToneNotes starts as an empty list.
    /// </summary>
    public bool HasToneNotes => ToneNotes.Count > 0;
}
