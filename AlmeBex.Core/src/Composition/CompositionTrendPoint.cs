/*
 * One time bucket of composition statistics: a piece count with optional mean and best unit
 * counts.
 */
namespace AlmeBex.Core.Composition;

public sealed record CompositionTrendPoint(
    DateOnly BucketStart,
    string Label,
    int PieceCount,
    double? MeanUnits,
    int? BestUnits);
