/*
 * Report layout records: fixed-height blocks of elements, and page furniture with a wordmark,
 * footer text function and optional masthead image.
 */
using AlmeBex.Core.Documents.Fonts;

namespace AlmeBex.Core.Documents.Vector;

public sealed record ReportBlock(double HeightPt, IReadOnlyList<PdfElement> Elements);

public sealed record VectorReportFurniture(string Wordmark, Func<int, int, string> FooterText, PdfImage? MastheadMark = null, double WordmarkSizePt = 12.0, double FooterSizePt = 8.0);

public static class VectorReportComposer
{
    /// <summary>
    /// Colours are given as three channel values between zero and one.
    /// </summary>
    static readonly PdfColour Ink = new(0.07d, 0.09d, 0.15d);
    static readonly PdfColour Muted = new(0.40d, 0.44d, 0.52d);
}
