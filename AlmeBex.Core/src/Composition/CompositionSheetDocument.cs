/*
 * Holds the layout constants for a composition sheet: its margin, font sizes, leading, colours and
 * the writing-grid spacing.
 */
using AlmeBex.Core.Documents;
using AlmeBex.Core.Documents.Vector;

namespace AlmeBex.Core.Composition;

public static class CompositionSheetDocument
{
    private const double Margin = 48.0;
    private const double HeadingFont = 16.0;
    private const double TextFont = 8.5;
    private const double AttributionFont = 10.0;
    private const double TextLeading = 1.45;
    private static readonly PdfColour HeadingColour = new(27, 59, 56);
    private static readonly PdfColour TextColour = new(33, 38, 45);
    private static readonly PdfColour AttributionColour = new(82, 91, 88);
    /// <summary>
    /// The step is the CJK page width split evenly over the grid columns, and the line spacing is
    /// that step times 1.45; a step of 20 gives 29.
    /// </summary>
    private static double GridStep => VectorTypography.CjkPageWidth / VectorTypography.WritingGridColumns;
    private static double LineSpacing => GridStep * TextLeading;
}
