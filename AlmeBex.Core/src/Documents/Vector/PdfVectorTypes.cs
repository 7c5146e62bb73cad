/*
 * Immutable records describing vector page content: elements positioned by coordinates, grouped
 * under a clip rectangle, listed per page, and gathered into a document whose single page size
 * applies to every page.
 */
using System.IO.Compression;
using AlmeBex.Core.Documents.Fonts;

namespace AlmeBex.Core.Documents.Vector;

public sealed record PdfRect(double Left, double Bottom, double Right, double Top)
{
    /// <summary>
    /// Neither size is clamped, so reversed edges give a negative value: Left 10 and Right 4 give a
    /// Width of -6.
    /// </summary>
    public double Width => Right - Left;

    /// <summary>
    /// A positive height needs Top above Bottom, so Y grows upward here.
    /// </summary>
    public double Height => Top - Bottom;
}

public abstract record PdfElement;

public sealed record PdfTextElement(
    string Text,
    string FontId,
    double FontSizePt,
    double X,
    double BaselineY,
    PdfColour Colour) : PdfElement;

public sealed record PdfRectElement(
    PdfRect Bounds,
    PdfColour? Fill = null,
    PdfColour? Stroke = null,
    double StrokeWidthPt = 0.5) : PdfElement;

public sealed record PdfLineElement(
    double X1,
    double Y1,
    double X2,
    double Y2,
    PdfColour Colour,
    double WidthPt = 0.5) : PdfElement;

public sealed record PdfImageElement(PdfImage Image, PdfRect Bounds) : PdfElement;

/// <summary>
/// Children may themselves be groups, so clipped groups can nest to any depth.
/// </summary>
public sealed record PdfGroupElement(PdfRect Clip, IReadOnlyList<PdfElement> Children) : PdfElement;

public sealed record PdfVectorPage(IReadOnlyList<PdfElement> Elements);

public sealed record PdfVectorDocument(double PageWidthPt, double PageHeightPt, IReadOnlyList<PdfVectorPage> Pages);
