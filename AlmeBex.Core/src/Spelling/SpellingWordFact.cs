/*
 * Immutable single word attempt; correctness and mark may be null, but AttemptedAt is required.
 */
namespace AlmeBex.Core.Spelling;

public sealed record SpellingWordFact(
    string WordText,
    bool? IsCorrect,
    double? EffectiveMark,
    DateTimeOffset AttemptedAt);
