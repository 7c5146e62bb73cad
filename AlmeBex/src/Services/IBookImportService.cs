using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Diagnostics;
using AlmeBex.Core.Text.Segmentation;

namespace AlmeBex.Services;

/// <summary>Turns a PDF into a book in the cloud library.</summary>
public interface IBookImportService
{
    bool IsSupported { get; }

    Task<BookImportOutcome> ImportAsync(
        string pdfPath,
        BookImportOptions options,
        IProgress<BookImportProgress>? progress = null,
        CancellationToken ct = default);
}

/// <summary>What an import should make of the PDF.</summary>
public sealed class BookImportOptions
{
    /// <summary>The book's title; blank takes a default.</summary>
    public string? Title { get; init; }

    /// <summary>The book's language tag; null lets the import guess.</summary>
    public string? LanguageCode { get; init; }

    /// <summary>The AI provider that cleans page text; null for the default.</summary>
    public string? Provider { get; init; }

    public bool IncludeOriginalText { get; init; } = true;
    public bool IncludeCleanText { get; init; }

    /// <summary>Adds pinyin (or another phonetic aid) to the clean text.</summary>
    public bool PhoneticAid { get; init; }
}

public enum BookImportStage
{
    Cleaning,
    Uploading,
    Complete,
}

/// <param name="Current">Pages done in this stage.</param>
public sealed record BookImportProgress
{
    public BookImportStage Stage { get; init; }
    public int Current { get; init; }
    public int Total { get; init; }
}

/// <summary>One page pulled out of an imported PDF.</summary>
public sealed class ImportedPage
{
    public int PageNumber { get; init; }
    public string? ExtractedText { get; init; }
    public string? CleanText { get; set; }
    public string? Language { get; set; }

    /// <summary>Where <see cref="ExtractedText"/> came from: "pdf-text" or "ocr".</summary>
    public string? TextSource { get; init; }

    /// <summary>The page's image (PNG) until it is uploaded; null when the page has none.</summary>
    public Stream? ImageStream { get; set; }

    /// <summary>The uploaded image's blob path.</summary>
    public string? ImageStoragePath { get; set; }

    /// <summary>Set when AI cleaning of this page failed or was refused; the page keeps its text.</summary>
    public CloudDiagnosticInfo? CloudDiagnostic { get; set; }

    /// <summary>A page without any extracted text.</summary>
    public bool IsBlankPage => string.IsNullOrWhiteSpace(ExtractedText);

    /// <summary>The page prints a phonetic aid (pinyin) of its own beside its characters.</summary>
    public bool PhoneticAidPage => PhoneticGlosser.HasPrintedAid(ExtractedText);

    /// <summary>The page's row: the extracted text as the original, the clean text (or the extracted) as the reference.</summary>
    public ImportedPageRow ToDto() =>
        new(PageNumber, ImageStoragePath, ExtractedText, CleanText ?? ExtractedText, TextSource);
}
