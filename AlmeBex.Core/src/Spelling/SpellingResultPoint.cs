/*
 * Immutable dated score record tagged with a section index and source.
 */
namespace AlmeBex.Core.Spelling;

public sealed record SpellingResultPoint(
    DateOnly Date,
    double ScorePct,
    int SectionIndex,
    SpellingResultSource Source);
