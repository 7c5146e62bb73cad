using System.Globalization;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Data.Repositories;

namespace AlmeBex.Services;

/// <summary>
/// Imports a PDF into the cloud library: reads its pages (text layer, or OCR for a scan), creates the
/// book as a draft, uploads each page image to the <c>book-pages</c> bucket and writes one page row a page
/// with the page's text. The page text is taken as read; it is not cleaned or glossed.
/// </summary>
public sealed class BookImportService(
    IPdfImportService pdfImport,
    IBookRepository books,
    IPageRepository pages,
    IBlobStorageService blobs,
    IAuthService auth,
    ILogger<BookImportService> logger) : IBookImportService
{
    private const string PagesBucket = "book-pages";

    public bool IsSupported => pdfImport.IsSupported;

    public async Task<BookImportOutcome> ImportAsync(
        string pdfPath,
        BookImportOptions options,
        IProgress<BookImportProgress>? progress = null,
        CancellationToken ct = default)
    {
        var familyId = await auth.GetFamilyIdAsync(ct)
            ?? throw new InvalidOperationException("A book can only be imported into a family's library.");
        var userId = auth.CurrentUserId
            ?? throw new InvalidOperationException("A book can only be imported when signed in.");
        var title = string.IsNullOrWhiteSpace(options.Title)
            ? Path.GetFileNameWithoutExtension(pdfPath) is { Length: > 0 } name ? name : "Imported book"
            : options.Title.Trim();

        var result = await pdfImport.ImportAsync(pdfPath, ct, options.LanguageCode);
        var bookId = await books.CreateDraftAsync(new NewBookDraft(familyId, userId, title), ct);

        // With neither text option set, the book is made without pages.
        var imported = new List<ImportedPage>();
        var source = options.IncludeOriginalText || options.IncludeCleanText ? result.Pages : [];
        progress?.Report(new BookImportProgress { Stage = BookImportStage.Uploading, Total = source.Count });
        foreach (var page in source)
        {
            var number = page.PageIndex + 1;
            string? imagePath = null;
            if (page.ImageData is { } png)
            {
                using var image = new MemoryStream(png);
                imagePath = await blobs.UploadAsync($"{PagesBucket}/{familyId}/{bookId}",
                    number.ToString(CultureInfo.InvariantCulture) + ".png", image, "image/png", ct);
            }

            await pages.CreateAsync(bookId, number, page.ExtractedText ?? "", imagePath, page.TextSource, ct);
            imported.Add(new ImportedPage
            {
                PageNumber = number,
                ExtractedText = page.ExtractedText,
                CleanText = page.ExtractedText,
                Language = options.LanguageCode,
            });
            progress?.Report(new BookImportProgress { Stage = BookImportStage.Uploading, Current = imported.Count, Total = source.Count });
        }

        progress?.Report(new BookImportProgress { Stage = BookImportStage.Complete, Current = imported.Count, Total = imported.Count });
        var withoutText = imported.Count(p => string.IsNullOrWhiteSpace(p.ExtractedText));
        logger.LogInformation("import {Stage} pages={Pages} withoutText={WithoutText}", "finished", imported.Count, withoutText);
        return new BookImportOutcome(bookId, title, result.PageCount, imported, withoutText);
    }
}
