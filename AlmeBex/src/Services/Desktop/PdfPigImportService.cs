using Microsoft.Extensions.Logging;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace AlmeBex.Services.Desktop;

/// <summary>
/// Reads PDFs on the desktop with PdfPig. A page's text layer is its text; a page without one (a
/// scan) is read from its largest embedded image through the OCR router, as on Apple devices.
/// </summary>
public sealed class PdfPigImportService(IOcrRouter ocrRouter, ILogger<PdfPigImportService> logger) : IPdfImportService
{
    public bool IsSupported => true;

    public string? UnsupportedReason => null;

    public async Task<PdfImportResult> ImportAsync(string pdfPath, CancellationToken ct, string? language = null, IProgress<int>? progress = null)
    {
        using var document = PdfDocument.Open(pdfPath);
        var result = new PdfImportResult
        {
            PageCount = document.NumberOfPages,
            Title = string.IsNullOrWhiteSpace(document.Information.Title)
                ? Path.GetFileNameWithoutExtension(pdfPath)
                : document.Information.Title.Trim(),
        };
        foreach (var page in document.GetPages())
        {
            ct.ThrowIfCancellationRequested();
            var image = page.GetImages().MaxBy(i => i.WidthInSamples * i.HeightInSamples);
            var data = new PdfPageData
            {
                PageIndex = page.Number - 1,
                // A picture PdfPig can't turn into PNG (a JPEG scan) keeps its own bytes.
                ImageData = image is null ? null : image.TryGetPng(out var png) ? png : image.RawMemory.ToArray(),
            };
            var text = ContentOrderTextExtractor.GetText(page);
            if (!string.IsNullOrWhiteSpace(text))
                (data.ExtractedText, data.TextSource) = (text, "pdf-text");
            else if (data.ImageData is not null)
                (data.ExtractedText, data.TextSource) = ((await ocrRouter.RecognizeWithProviderAsync(data.ImageData, language ?? "zh", ct)).Text, "ocr");
            result.Pages.Add(data);
            progress?.Report(page.Number * 100 / result.PageCount);
        }
        logger.LogInformation("Read {Pages} PDF pages, {Scans} of them by OCR", result.PageCount, result.Pages.Count(p => p.TextSource == "ocr"));
        return result;
    }
}
