namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>Totals for one spelling session: words spelled correctly and the overall mark.</summary>
public readonly record struct SpellingSessionTotals(int WordsCorrect, double? Mark);
