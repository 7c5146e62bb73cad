using AlmeBex.Core.Reader.Annotations;

namespace AlmeBex.Core.Listening;

/// <summary>A teacher's correction of one comprehension answer.</summary>
public sealed record ListeningAnswerOverride(
    int ItemOrdinal,
    bool MarkedCorrect,
    AnnotationTarget Target,
    DateTimeOffset CreatedAt);
