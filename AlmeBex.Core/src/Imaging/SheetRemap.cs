namespace AlmeBex.Core.Imaging;

/// <summary>
/// A perspective remap between a base image and its remapped copy, held as a homography.
/// </summary>
public readonly record struct SheetRemap(Homography Normalised)
{
    /// <summary>Per-coefficient tolerance for the no-warp check.</summary>
    private const double IdentityTolerance = 2e-3;

    /// <summary>The pass-through remap.</summary>
    public static readonly SheetRemap Identity = new SheetRemap(Homography.Identity);

    /// <summary>True when every homography coefficient sits within the tolerance of the identity transform.</summary>
    public bool IsIdentity =>
        System.Math.Abs(Normalised.M00 - Homography.Identity.M00) <= IdentityTolerance
        && System.Math.Abs(Normalised.M01 - Homography.Identity.M01) <= IdentityTolerance
        && System.Math.Abs(Normalised.M02 - Homography.Identity.M02) <= IdentityTolerance
        && System.Math.Abs(Normalised.M10 - Homography.Identity.M10) <= IdentityTolerance
        && System.Math.Abs(Normalised.M11 - Homography.Identity.M11) <= IdentityTolerance
        && System.Math.Abs(Normalised.M12 - Homography.Identity.M12) <= IdentityTolerance
        && System.Math.Abs(Normalised.M20 - Homography.Identity.M20) <= IdentityTolerance
        && System.Math.Abs(Normalised.M21 - Homography.Identity.M21) <= IdentityTolerance
        && System.Math.Abs(Normalised.M22 - Homography.Identity.M22) <= IdentityTolerance;
}
