namespace AlmeBex.Core.Appearance;

/// <summary>A reading-type scale: multipliers on the global size ladder, plus a forced option.</summary>
/// <param name="Chinese">Multiplier on the §3.5 type-scale Chinese rung before tier rounding; 1.0 leaves the user's ladder sizes alone.</param>
/// <param name="Pinyin">Multiplier on the pinyin rung.</param>
/// <param name="LineHeight">Multiplier on the character-entry grid's line spacing.</param>
public sealed record ReadingTypeScale(
    string Id,
    double Chinese,
    double Pinyin,
    double English,
    double LineHeight,
    bool ForcesPinyin);

/// <summary>The fixed reading-type scales (design.md §3.9.2) — a lifelong preference, not chosen per track.</summary>
public static class ReadingTypeScales
{
    public const string Young = "young";
    public const string Standard = "standard";
    public const string Adult = "adult";

    /// <summary>Adjacent readings-scale steps differ by this ratio (design.md §3.9.2); the floor and cap below.</summary>
    public const double StepFactor = 1.08;

    /// <summary>One step below the default — the smallest a reader may set their reading size.</summary>
    public const int MinStep = -1;

    /// <summary>Two steps above the default — the largest a reader may set their reading size.</summary>
    public const int MaxStep = 2;

    /// <summary>
    /// Only Young departs from 1.00 and forces pinyin, so its Chinese and pinyin rungs come out 15%
    /// and 25% larger before tier rounding.
    /// </summary>
    public static readonly IReadOnlyList<ReadingTypeScale> All =
    [
        new(Id: Young, 1.15, 1.25, 1.00, 1.00, ForcesPinyin: true),
        new(Id: Standard, 1.00, 1.00, 1.00, 1.00, ForcesPinyin: false),
        new(Id: Adult, 1.00, 1.00, 1.00, 1.00, ForcesPinyin: false),
    ];

    /// <summary>
    /// Default is taken by position, so it is Standard only while Standard stays second in All;
    /// reordering the list changes every new profile's starting scale.
    /// </summary>
    private static readonly ReadingTypeScale s_default = All[1];

    /// <summary>The scale every profile starts on; a new user is the Standard audience.</summary>
    public static ReadingTypeScale Default => s_default;
}
