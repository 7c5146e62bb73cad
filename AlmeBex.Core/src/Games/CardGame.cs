namespace AlmeBex.Core.Games;

/// <summary>Where a card game stands: dealing, waiting for a pick, scoring a take, or over.</summary>
public enum GamePhase
{
    Preparing,
    ReadyToPlay,
    AwaitingPick,
    Scoring,
    ReadyForNextPick,
    Completed,
}

/// <summary>One card game in play: its phase and which of its cards is up.</summary>
public sealed class CardGame(int totalCards)
{
    public GamePhase Phase { get; set; } = GamePhase.Preparing;

    public int TotalCards { get; } = totalCards;

    /// <summary>Zero-based index of the card being played.</summary>
    public int CurrentIndex { get; set; }
}

/// <summary>The settings a card game was dealt with.</summary>
public sealed record CardGameConfig(int SecondsPerCard);

/// <summary>What kind of entry a list card is.</summary>
public enum CardType
{
    Text,
    KeyWord,
}

/// <summary>One heard syllable set against the syllable it was meant to be.</summary>
public sealed record SyllableHit(string Heard, string Target, double Confidence, int? Tone);
