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
}
