using AlmeBex.Core.Imaging;

namespace AlmeBex.Core.Documents;

/// <summary>
/// PDF user space with y down and origin at the top-left.
/// </summary>
public readonly record struct PdfUserRect(double X, double Y, double Width, double Height)
{
    /// <summary>
    /// Because y grows downward, the top edge is Y itself rather than Y + Height.
    /// </summary>
    public double Top => Y;
    /// <summary>
    /// A zero or negative width or height counts as empty, whatever the origin.
    /// </summary>
    public bool IsEmpty => Width <= 0 || Height <= 0;
}

/// <summary>PDF content-stream `cm`: `[x' y' 1] = [x y 1] · [A B; C D] + [E F]`.</summary>
public readonly record struct PdfMatrix(double A, double B, double C, double D, double E, double F)
{
    /// <summary>
    /// With A = D = 1 and the rest 0, every point maps to itself, e.g. (3, 4) stays (3, 4).
    /// </summary>
    public static readonly PdfMatrix Identity = new(1, 0, 0, 1, 0, 0);
}

/// <summary>
/// The one definition of "this band is strong enough".
/// </summary>
public static class PrintPhoto
{
    /// <summary>Below this a band is too soft to print.</summary>
    public const double MinPrintDpi = 120;

    /// <summary>
    /// This forwards the page layout's scale so the band threshold and the page share one unit.
    /// </summary>
    public static double PointsPerUnit => PdfPageLayout.PointsPerUnit;
}

/// <summary>
/// A baseline JPEG embedded whole.
/// </summary>
public readonly record struct PdfImage(byte[] Jpeg, int PixelWidth, int PixelHeight, int Components = 3);

/// <summary>
/// One finished source: its own JPEG at native resolution, drawn at a frame on the page.
/// </summary>
/// <remarks>
/// The source window and origin are optional and default to "the stream is the source, drawn upright".
/// </remarks>
public readonly record struct PdfBodyBand(PdfImage Image, double OffsetXUnits, double OffsetYUnits,
    double WidthUnits, double HeightUnits, CropRect SourceWindow = default, ExifOrigin Origin = ExifOrigin.TopLeft);

public static class SimplePdfWriter
{
}
