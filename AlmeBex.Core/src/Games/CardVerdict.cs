namespace AlmeBex.Core.Games;

/// <summary>How one card's answer was judged.</summary>
public enum CardVerdict
{
    Correct,
    CorrectChar,
    CorrectTone,
    MostlyCorrect,
}
