/*
 * Holds an RGB colour as three doubles, with black and white presets.
 */
namespace AlmeBex.Core.Documents.Vector;

public readonly record struct PdfColour(double R, double G, double B)
{
    public static PdfColour Black => new(0, 0, 0);
    public static PdfColour White => new(1, 1, 1);
}
