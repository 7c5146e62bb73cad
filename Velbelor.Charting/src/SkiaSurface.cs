using SkiaSharp;
using Velbelor.Charting.Composition;

namespace Velbelor.Charting.Skia;

/// <summary>A composed chart page on a Skia surface, rendered to its source PDF.</summary>
public sealed class SkiaSurface : IDisposable
{
    private readonly PlotComposition _composition;
    private readonly string _title;

    private SkiaSurface(PlotComposition composition, string title)
    {
        _composition = composition;
        _title = title;
    }

    /// <summary>A surface for <paramref name="composition"/>; <paramref name="title"/> becomes the PDF's title.</summary>
    public static SkiaSurface Create(PlotComposition composition, string title) => new(composition, title);

    /// <summary>The page as a one-page vector PDF, its size the composition's canvas in points.</summary>
    public MemoryStream RenderSourcePDF()
    {
        var output = new MemoryStream();
        using (var document = SKDocument.CreatePdf(output, new SKDocumentPdfMetadata { Title = _title }))
        {
            var canvas = document.BeginPage(_composition.Width, _composition.Height);
            _composition.Draw(canvas);
            document.EndPage();
        }

        output.Position = 0;
        return output;
    }

    /// <summary>The composition stays its owner's to dispose.</summary>
    public void Dispose()
    {
    }
}
