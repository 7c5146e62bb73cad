using System;

namespace AlmeBex.Core.Imaging;

/// <summary>
/// The four corners of a quadrilateral in natural image pixel space.
/// The ordering is fixed (TopLeft, TopRight, BottomRight, BottomLeft), and the indexer follows it.
/// </summary>
public readonly record struct Quad(
    ImagePoint TopLeft,
    ImagePoint TopRight,
    ImagePoint BottomRight,
    ImagePoint BottomLeft)
{
    /// <summary>Read a corner by its zero-based index.</summary>
    public ImagePoint this[int index] => index switch
    {
        0 => TopLeft,
        1 => TopRight,
        2 => BottomRight,
        3 => BottomLeft,
        _ => throw new ArgumentOutOfRangeException(nameof(index), index, "Quad indices run 0..3."),
    };
}
