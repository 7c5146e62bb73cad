using SkiaSharp;

namespace AlmeBex.Services;

/// <summary>
/// The printable composition sheet as a PDF drawn with SkiaSharp: the title, the plan lines, then a
/// writing grid of one square per unit of the target length, over as many A4 pages as it needs.
/// </summary>
public sealed class SkiaCompositionSheetPrinter : ICompositionSheetPrinter
{
    private const float PageWidth = 595, PageHeight = 842, Margin = 48, Cell = 28;

    public Task<byte[]> PrintAsync(int targetUnits, string title, IReadOnlyList<string> planLines, CancellationToken ct)
    {
        using var output = new MemoryStream();
        using (var document = SKDocument.CreatePdf(output))
        {
            // A face that has Chinese characters, so titles and plans in either script print.
            using var face = SKFontManager.Default.MatchCharacter('字') ?? SKTypeface.Default;
            using var heading = new SKFont(face, 20);
            using var text = new SKFont(face, 12);
            using var ink = new SKPaint { Color = SKColors.Black, IsAntialias = true };
            using var grid = new SKPaint { Color = SKColors.Gray, IsStroke = true, StrokeWidth = 0.5f };
            var columns = (int)((PageWidth - 2 * Margin) / Cell);
            var left = targetUnits;
            var canvas = document.BeginPage(PageWidth, PageHeight);
            var y = Margin + 20;
            canvas.DrawText(title, Margin, y, heading, ink);
            foreach (var line in planLines)
                canvas.DrawText(line, Margin, y += 18, text, ink);
            y += 24;
            while (left > 0)
            {
                ct.ThrowIfCancellationRequested();
                if (y + Cell > PageHeight - Margin)
                {
                    document.EndPage();
                    canvas = document.BeginPage(PageWidth, PageHeight);
                    y = Margin;
                }
                for (var column = 0; column < Math.Min(columns, left); column++)
                    canvas.DrawRect(Margin + column * Cell, y, Cell, Cell, grid);
                left -= columns;
                y += Cell + 6;
            }
            document.EndPage();
        }
        return Task.FromResult(output.ToArray());
    }
}
