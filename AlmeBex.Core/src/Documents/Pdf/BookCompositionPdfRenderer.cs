/*
 * Renders a composition sheet to PDF bytes. PreviewPdf draws the title, the plan lines and then
 * rows of writing squares down A4 pages, and opens a new page when the next line or row would
 * cross the bottom margin. DrawText splits each string into runs, using FaceFor to choose the
 * first given face that holds each code point. The typefaces are built from the caller's font
 * bytes and disposed at the end, even on cancellation.
 */
using AlmeBex.Core.Documents.AcroForms;
using AlmeBex.Core.Documents.Fonts;
using AlmeBex.Core.Documents.Vector;
using AlmeBex.Core.Layout;
using SkiaSharp;

namespace AlmeBex.Core.Documents.Pdf;

/// <summary>Draws the composition sheet as a PDF with SkiaSharp.</summary>
public static class BookCompositionPdfRenderer
{
    /// <summary>
    /// Sizes in PDF points; 595 by 842 is A4 portrait.
    /// </summary>
    private const float PageWidth = 595, PageHeight = 842, TitleSize = 20, TextSize = 12;

    /// <summary>
    /// The sheet on A4 pages: the title, the plan lines, then a writing grid of one square per unit of
    /// <paramref name="targetUnits"/>, <see cref="VectorTypography.WritingGridColumns"/> squares across
    /// <see cref="VectorTypography.CjkPageWidth"/>. Text is set in the first of <paramref name="faces"/>
    /// that has each character, falling back to the first face.
    /// </summary>
    public static byte[] PreviewPdf(
        int targetUnits,
        string title,
        IReadOnlyList<string> planLines,
        BookCompositionStage stage,
        BookCompositionSheetTheme theme,
        IReadOnlyList<FontFace> faces,
        CancellationToken ct)
    {
        // CreateCopy copies each face's bytes, so the typefaces do not depend on the caller's
        // buffer.
        var typefaces = faces.Select(f => SKTypeface.FromData(SKData.CreateCopy(f.Data.Span))).ToList();
        try
        {
            var cell = (float)(VectorTypography.CjkPageWidth / VectorTypography.WritingGridColumns);
            // The cell width times the column count equals CjkPageWidth, so the margin splits the
            // leftover width evenly on both sides.
            var margin = (PageWidth - (cell * VectorTypography.WritingGridColumns)) / 2;
            using var output = new MemoryStream();
            using (var document = SKDocument.CreatePdf(output, new SKDocumentPdfMetadata { Title = title, Keywords = stage.ToString() }))
            {
                using var ink = new SKPaint { Color = SKColor.Parse(theme.Ink), IsAntialias = true };
                using var muted = new SKPaint { Color = SKColor.Parse(theme.Muted), IsAntialias = true };
                using var grid = new SKPaint { Color = SKColor.Parse(theme.Grid), IsStroke = true, StrokeWidth = 0.5f };
                var paper = SKColor.Parse(theme.Paper);
                var canvas = document.BeginPage(PageWidth, PageHeight);
                canvas.Clear(paper);
                // y is a text baseline, so the title's baseline sits one title size below the top
                // margin.
                var y = margin + TitleSize;
                DrawText(canvas, title, margin, y, TitleSize, typefaces, ink);
                foreach (var line in planLines)
                {
                    // The check runs before y advances, so a plan line that would pass the bottom
                    // margin goes to the top of a fresh page instead.
                    if (y + (TextSize * 1.5f) > PageHeight - margin)
                    {
                        document.EndPage();
                        canvas = document.BeginPage(PageWidth, PageHeight);
                        canvas.Clear(paper);
                        y = margin;
                    }

                    DrawText(canvas, line, margin, y += TextSize * 1.5f, TextSize, typefaces, muted);
                }

                // Leaves a gap of two text sizes (24 points) before the grid.
                y += TextSize * 2;
                var left = targetUnits;
                // A targetUnits of zero or less draws no grid.
                while (left > 0)
                {
                    // Cancellation is checked once per grid row; the title and plan lines are
                    // drawn without a check.
                    ct.ThrowIfCancellationRequested();
                    if (y + cell > PageHeight - margin)
                    {
                        document.EndPage();
                        canvas = document.BeginPage(PageWidth, PageHeight);
                        canvas.Clear(paper);
                        y = margin;
                    }

                    // The last row holds the remainder: for a grid 10 squares across, 23 units
                    // give rows of 10, 10 and 3.
                    var across = Math.Min(VectorTypography.WritingGridColumns, left);
                    for (var column = 0; column < across; column++)
                    {
                        canvas.DrawRect(margin + (column * cell), y, cell, cell, grid);
                    }

                    left -= across;
                    // Rows are a quarter of a cell apart.
                    y += cell + (cell / 4);
                }

                document.EndPage();
            }

            // This read comes after the document is disposed, so the PDF has been fully written.
            return output.ToArray();
        }
        finally
        {
            // FromData can give null for unreadable bytes, so disposal skips nulls, as FaceFor
            // does.
            typefaces.ForEach(t => t?.Dispose());
        }
    }

    /// <summary>Draws <paramref name="text"/> in runs, each in the first face that has its characters.</summary>
    private static void DrawText(SKCanvas canvas, string text, float x, float y, float size, IReadOnlyList<SKTypeface> faces, SKPaint paint)
    {
        var i = 0;
        while (i < text.Length)
        {
            var face = FaceFor(text, i, faces);
            var start = i;
            do
            {
                // Steps over a surrogate pair as one code point, so FaceFor never starts in the
                // middle of a pair.
                i += char.IsSurrogatePair(text, i) ? 2 : 1;
            }
            while (i < text.Length && FaceFor(text, i, faces) == face);

            // When no face is usable, FaceFor returns null and the platform default typeface is
            // used.
            using var font = new SKFont(face ?? SKTypeface.Default, size);
            var run = text[start..i];
            canvas.DrawText(run, x, y, SKTextAlign.Left, font, paint);
            // Each run is placed directly after the previous one, by its measured width.
            x += font.MeasureText(run);
        }
    }

    private static SKTypeface? FaceFor(string text, int at, IReadOnlyList<SKTypeface> faces)
    {
        var codepoint = char.ConvertToUtf32(text, at);
        // When no face has the glyph, the first face is used, which may be null.
        return faces.FirstOrDefault(f => f is not null && f.ContainsGlyph(codepoint)) ?? faces.FirstOrDefault();
    }
}
