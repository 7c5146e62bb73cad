/*
 * Immutable per-word summary; IsWeak is stored as given rather than computed here.
 */
namespace AlmeBex.Core.Spelling;

public sealed record SpellingWordMastery(
    string WordText,
    int Attempts,
    int CorrectCount,
    double? AverageMark,
    double? LastMark,
    bool IsWeak);
