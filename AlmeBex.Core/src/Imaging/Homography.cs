namespace AlmeBex.Core.Imaging;

/// <summary>
/// A 3x3 homography, stored in row-major order.
/// </summary>
public readonly record struct Homography(
    double M00, double M01, double M02,
    double M10, double M11, double M12,
    double M20, double M21, double M22)
{
    /// <summary>The identity transform.</summary>
    public static readonly Homography Identity = new Homography(1, 0, 0, 0, 1, 0, 0, 0, 1);

    /// <summary>True when the bottom row is (0, 0, 1), so the transform has no perspective part.</summary>
    public bool IsAffine => M20 == 0.0 && M21 == 0.0 && M22 == 1.0;
}
