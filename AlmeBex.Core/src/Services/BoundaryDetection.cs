/*
 * Immutable boundary verdict plus confidence, coverage and tail-match scores, set only at
 * initialization.
 */
namespace AlmeBex.Core.Services;

public sealed class BoundaryDetection
{
    public bool IsAtBoundary { get; init; }
    public double Confidence { get; init; }
    public double Coverage { get; init; }
    public double TailMatch { get; init; }
}
