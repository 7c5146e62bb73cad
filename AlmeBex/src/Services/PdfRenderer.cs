namespace AlmeBex.Services;

/// <summary>Per-page data produced by <i>extracting</i> a PDF.</summary>
public class PdfPageData
{
    public int PageIndex { get; set; }

    /// <summary>The page's number, counted from 1.</summary>
    public int PageNumber => PageIndex + 1;
    /// <summary>
    /// Both nullable: a page may come back without an image or without any text.
    /// </summary>
    public byte[]? ImageData { get; set; }
    public string? ExtractedText { get; set; }
    /// <summary>
    /// Where <see cref="ExtractedText"/> came from, so the caller can show the
    /// re-extraction progress with an honest label right away instead of waiting for
    /// the first text to be saved. "pdf-text" for a real embedded text layer, "ocr"
    /// for a scan.
    /// </summary>
    public string? TextSource { get; set; }
}

/// <summary>Result of <i>extracting</i> a PDF: each page's image and embedded text.</summary>
public class PdfImportResult
{
    public int PageCount { get; set; }

    /// <summary>The document's title, else the file's name without its extension.</summary>
    public string Title { get; set; } = "";
    /// <summary>
    /// Starts empty rather than null, so callers can iterate it without a null check.
    /// </summary>
    public List<PdfPageData> Pages { get; set; } = [];
}
