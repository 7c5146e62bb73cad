namespace AlmeBex.Core.Games;


/// <summary>
/// Pacing knobs for the card games: the bounds of the settable gap and repeat count, the
/// silence between repeats, and the echo allowance beyond a card's cut.
/// </summary>
public static class FlashCardPacing
{
    /// <summary>
    /// The inclusive range a caller may set for the gap between cards.
    /// </summary>
    public const double MinGapSeconds = 0.0;
    public const double MaxGapSeconds = 10.0;
    /// <summary>
    /// With three repeats there are two silences of RepeatGap, adding 2 seconds per card.
    /// </summary>
    public const int MinRepeats = 1;
    public const int MaxRepeats = 3;

    /// <summary>Silence between repeats.</summary>
    public static readonly TimeSpan RepeatGap = TimeSpan.FromSeconds(1.0);

    /// <summary>Echo tail beyond the card's cut.</summary>
    public static readonly TimeSpan MinEchoAllowance = TimeSpan.FromSeconds(0.5);

    /// <summary>
    /// The echo tail lies between MinEchoAllowance and this value, from 0.5 to 1.0 seconds.
    /// </summary>
    public static readonly TimeSpan MaxEchoAllowance = TimeSpan.FromSeconds(1.0);
}
