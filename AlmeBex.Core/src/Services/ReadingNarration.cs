using AlmeBex.Core.Models;

namespace AlmeBex.Core.Services;

/// <summary>One narration bullet — what the reader said instead of what the page held.</summary>
public sealed record ReadingMistake
{
    public ReadingMistake() { }

    /// <summary>A tone mistake: the text read with the wrong tone, and the line that narrates it.</summary>
    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    public ReadingMistake(string text, int expectedTone, string line, MistakeBucket bucket, bool preferGerman)
    {
        Kind = ReadingMistakeKind.Misread;
        Expected = text;
        ExpectedTone = expectedTone;
        Line = line;
        Bucket = bucket;
        PreferGerman = preferGerman;
    }

    public required ReadingMistakeKind Kind { get; init; }

    /// <summary>The team's verbatim stretch of text (missed or mis-read).</summary>
    public string Expected { get; init; } = string.Empty;

    public string ExpectedPhonetic { get; init; } = string.Empty;

    public string ExpectedGloss { get; init; } = string.Empty;

    /// <summary>What the reader said instead (a mis-read), when known.</summary>
    public string? Said { get; init; }

    public string? SaidPhonetic { get; init; }

    /// <summary>Per-character Cantonese tones — only for Zh mis-reads where both sides resolve; otherwise empty.</summary>
    public int ExpectedTone { get; init; }

    public int SaidTone { get; init; }

    public int ReferenceIndex { get; init; }

    public int UnitCount { get; init; }

    /// <summary>The narrated line for a tone mistake.</summary>
    public string Line { get; init; } = string.Empty;

    public MistakeBucket Bucket { get; init; }

    /// <summary>True when <see cref="Line"/> is in German.</summary>
    public bool PreferGerman { get; init; }
}

/// <summary>The narration of the passage read: the mistakes, plus how much of the page was hidden.</summary>
public sealed record ReadingNarration
{
    public required IReadOnlyList<ReadingMistake> Mistakes { get; init; }

    public required int HiddenCount { get; init; }

    /// <summary>
    /// Set by the producer, not derived from Mistakes; Empty pairs it with no mistakes and nothing
    /// hidden.
    /// </summary>
    public required bool IsPerfect { get; init; }

    public bool HasMistakes => Mistakes.Count > 0;

    /// <summary>
    /// True with no mistakes as long as some of the page was hidden.
    /// </summary>
    public bool HasAnything => HasMistakes || HiddenCount > 0;

    /// <summary>
    /// One shared instance; the record is immutable, so every caller can hold it.
    /// </summary>
    public static ReadingNarration Empty { get; } = new()
    {
        Mistakes = [],
        HiddenCount = 0,
        IsPerfect = true,
    };
}
