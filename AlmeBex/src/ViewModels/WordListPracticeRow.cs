namespace AlmeBex.ViewModels;

/// <summary>One flash-card practice session of a word list in the portfolio.</summary>
public sealed class WordListPracticeRow
{
    public required string WhenText { get; init; }
    public string? DurationText { get; init; }
    public DateTimeOffset When { get; init; }
}
