/*
 * Extracts the text of a PDF page by page. It uses a page's own text where it has any and
 * otherwise falls back to OCR of a rendered image through the injected router. Pages are processed
 * in order, with cancellation checked before each one and progress reported as a percentage after
 * each one. Any exception, including the cancellation thrown by the token, is logged and returned
 * as an unsuccessful PdfImportResult.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using CoreGraphics;
using Foundation;
using Microsoft.Extensions.Logging;
using UIKit;
using AlmeBex.Services;

namespace AlmeBex.Platforms.iOS;

public partial class iOSPdfImportService : IPdfImportService
{
    private readonly ILogger<iOSPdfImportService> _logger;
    private readonly IOcrRouter _ocrRouter;

    public iOSPdfImportService(ILogger<iOSPdfImportService> logger, IOcrRouter ocrRouter)
    {
        _logger = logger;
        _ocrRouter = ocrRouter;
    }

    public bool IsSupported { get; } = true;

    public string? UnsupportedReason { get; } = null;

    public async Task<PdfImportResult> ExtractPdfAsync(
        string pdfPath, 
        CancellationToken ct, 
        string? language, 
        IProgress<int> progress)
    {
        try
        {
            var document = CGPDFDocument.FromFile(pdfPath);
            if (document == null)
            {
                _logger.LogError("Failed to open PDF document: {PdfPath}", pdfPath);
                return new PdfImportResult
                {
                    Success = false,
                    ErrorMessage = "Failed to open PDF file"
                };
            }

            var pages = new List<PdfPageData>();
            // PDF page numbers start at 1, so the loop runs from 1 to pageCount inclusive.
            var pageCount = (int)document.Pages;

            for (var pageNumber = 1; pageNumber <= pageCount; pageNumber++)
            {
                ct.ThrowIfCancellationRequested();

                var pdfPage = document.GetPage(pageNumber);
                // A page that cannot be read is left out of Pages, but TotalPages still reports
                // the full count.
                if (pdfPage == null) continue;

                var sw = Stopwatch.StartNew();

                // Try native text extraction first
                var text = pdfPage.GetText();
                // For pages with their own text, OcrProcessingTimeMs holds the time spent
                // extracting that text.
                sw.Stop();

                var pageData = new PdfPageData
                {
                    PageNumber = pageNumber,
                    Text = text ?? string.Empty,
                    HasText = !string.IsNullOrWhiteSpace(text),
                    OcrProcessingTimeMs = sw.ElapsedMilliseconds
                };

                if (!pageData.HasText)
                {
                    // Render page to image then OCR through the platform router.
                    byte[] image;
                    // The rendered page is encoded as PNG bytes because the OCR router takes image
                    // bytes.
                    using (var cgImage = RenderPageToImage(pdfPage))
                    using (var uiImage = new UIImage(cgImage!))
                    {
                        image = uiImage.AsPNG()!.ToArray();
                    }

                    sw = Stopwatch.StartNew();
                    var ocrResult = await _ocrRouter.RecognizeTextAsync(image, ct, language);
                    sw.Stop();

                    // If OCR fails, the page is still added with HasText false and no OcrText, so
                    // it adds nothing to ExtractedText.
                    if (ocrResult.Success)
                    {
                        // OCR output goes into OcrText; ExtractedText below uses it for pages
                        // without native text.
                        pageData.OcrText = ocrResult.Text;
                        pageData.OcrConfidence = ocrResult.Confidence;
                        pageData.OcrProcessingTimeMs = ocrResult.DurationMs;
                    }
                }

                pages.Add(pageData);
                // Progress is truncated to a whole percent: page 3 of 8 gives 37.5, which is
                // reported as 37.
                progress?.Report((int)(pageNumber / (float)pageCount * 100));
            }

            // Pages contribute their own text or their OCR text, blank results are skipped, and
            // the rest are joined with a blank line between pages.
            return new PdfImportResult
            {
                Success = true,
                ExtractedText = string.Join("\n\n", pages.Select(p => p.HasText ? p.Text : p.OcrText).Where(t => !string.IsNullOrWhiteSpace(t))),
                TotalPages = pageCount,
                Pages = pages
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to extract PDF: {PdfPath}", pdfPath);
            return new PdfImportResult
            {
                Success = false,
                ErrorMessage = $"Failed to extract PDF: {ex.Message}"
            };
        }
    }
}
