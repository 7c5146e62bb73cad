using System;

namespace AlmeBex.Core.Imaging;

/// <summary>
/// A 2D point in natural image pixel space.
/// X runs left to right and Y top to bottom.
/// </summary>
public readonly record struct ImagePoint(double X, double Y)
{
    /// <summary>Straight-line distance from the origin.</summary>
    public double Length => Math.Sqrt((X * X) + (Y * Y));
}
