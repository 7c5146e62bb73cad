/*
 * Immutable session record; CompletedAt, OverallMark, ListId and both word counts may be null.
 */
namespace AlmeBex.Core.Spelling;

public sealed record SpellingSessionFact(
    SpellingMode Mode,
    DateTimeOffset? CompletedAt,
    double? OverallMark,
    Guid? ListId,
    int ListNo,
    int? WordsCorrect = null,
    int? WordsTotal = null);
