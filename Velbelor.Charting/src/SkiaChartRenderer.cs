using SkiaSharp;

namespace Velbelor.Charting.Skia;

/// <summary>Rasterizes a chart's source PDF into a PNG.</summary>
public static class SkiaChartRenderer
{
    /// <summary>
    /// Draws the first page of <paramref name="pdf"/> at <paramref name="density"/> pixels per point
    /// (PDFium) and writes it to <paramref name="output"/> as PNG. False when the PDF can't be drawn.
    /// </summary>
    public static bool TryRedrawVector(byte[] pdf, double density, Stream output, out string renderPath)
    {
        renderPath = "pdfium";
        try
        {
            using var bitmap = PDFtoImage.Conversion.ToImage(
                pdf, options: new PDFtoImage.RenderOptions(Dpi: (int)Math.Round(72 * density), WithAnnotations: true));
            using var image = SKImage.FromBitmap(bitmap);
            using var png = image.Encode(SKEncodedImageFormat.Png, 100);
            png.SaveTo(output);
            return true;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            return false;
        }
    }
}
