using AlmeBex.Core.Models;

namespace AlmeBex.Core.Games;

/// <summary>One card's re-open payload, minus the <c>Text</c>. <paramref name="ItemIndex"/> is the
/// session's item number of the card being re-opened.</summary>
public sealed record WordListCardRecheck(
    IReadOnlyList<WordListItemOutcome> Items,
    IReadOnlyList<CharAlignment> Alignments,
    IReadOnlyList<TranscriptSegment> Segments,
    int ItemsCorrect,
    double ScorePct,
    string FullText,
    int ItemIndex);
