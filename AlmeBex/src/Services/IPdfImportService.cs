namespace AlmeBex.Services;

/// <summary>
/// Reads a PDF into per-page images and text (a page without a text layer goes through OCR).
/// </summary>
public interface IPdfImportService
{
    bool IsSupported { get; }
    string? UnsupportedReason { get; }

    /// <param name="progress">Percent of pages done, 0 to 100.</param>
    Task<PdfImportResult> ImportAsync(string pdfPath, CancellationToken ct, string? language = null, IProgress<int>? progress = null);
}
