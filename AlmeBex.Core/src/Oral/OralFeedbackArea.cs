/*
 * Lists the areas an oral feedback card can report on.
 */
namespace AlmeBex.Core.Oral;

public enum OralFeedbackArea
{
    Pronunciation,
    VowelLength,
    ConsonantEnding,
    Vocabulary,
    Structure,
    Coherence,
    Confidence,
    ShapeKnown,
    ShapeFairlyKnown,
}
