namespace AlmeBex.ViewModels;

/// <summary>One card-game or test session of a word list in the portfolio.</summary>
public sealed class WordListSessionRow
{
    public required string WhenText { get; init; }
    public required string MarkText { get; init; }
    public DateTimeOffset When { get; init; }
}
