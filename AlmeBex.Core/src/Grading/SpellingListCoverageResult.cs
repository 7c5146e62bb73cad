namespace AlmeBex.Core.Grading;

/// <summary>How many of a book's unique characters the spelling lists cover.</summary>
public readonly record struct SpellingListCoverageResult(int BookUniqueChars, int CoveredUniqueChars, bool HasLists);
