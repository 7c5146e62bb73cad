namespace AlmeBex.ViewModels;

/// <summary>Where a card game (or a word-list test run) stands.</summary>
public enum CardGameState
{
    NotStarted,
    Preparing,
    Reading,
    Scoring,
    Complete,
}
