using Microsoft.EntityFrameworkCore;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Data;
using AlmeBex.Helpers;
using AlmeBex.ViewModels;

namespace AlmeBex.Services;

/// <summary>A line of a PDF page's text, with its pinyin when the PDF prints it.</summary>
public sealed record PdfTextSegment(string Text, string? Pinyin);

/// <summary>One PDF page that had something to import: its picture and its text, a segment a line.</summary>
public sealed record PdfPageImport(int PageIndex, byte[]? ImageData, string? Text, IReadOnlyList<PdfTextSegment> Segments);

/// <summary>
/// Imports the picked PDF into the open book in the editor's store: reads its pages (text, else OCR of
/// the page picture) and places them after, before or in place of the book's pages.
/// </summary>
public sealed class PdfImportService(PdfPageAnalyzer analyzer, IPdfImportService pdfImport, EditorStore db, int? selectedPageNumber)
{
    /// <summary>Reads the pages that have a picture or text; <paramref name="progress"/> gets (pages read, total).</summary>
    public async Task<List<PdfPageImport>> ExtractAndAnalyzeAsync(int totalPages, Action<int, int> progress)
    {
        var result = await pdfImport.ImportAsync(analyzer.Path!, CancellationToken.None, "zh",
            new Progress<int>(percent => progress(percent * totalPages / 100, totalPages)));
        return result.Pages
            .Where(p => p.ImageData is not null || !string.IsNullOrWhiteSpace(p.ExtractedText))
            .Select(p => new PdfPageImport(p.PageIndex, p.ImageData, p.ExtractedText,
                (p.ExtractedText ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(line => new PdfTextSegment(line, null)).ToList()))
            .ToList();
    }

    /// <summary>Stores the pages' pictures and adds the pages to the book where <paramref name="placement"/> says.</summary>
    public async Task SaveImportedPagesAsync(Book book, IReadOnlyList<PdfPageImport> pages, CloudBookEditorViewModel.PagePlacement placement)
    {
        var existing = await db.BookPages.Where(p => p.BookId == book.Id).OrderBy(p => p.PageNumber).ToListAsync();
        var last = existing.Count == 0 ? 0 : existing.Max(p => p.PageNumber);
        int first;
        switch (placement)
        {
            case CloudBookEditorViewModel.PagePlacement.Replace:
                db.BookPages.RemoveRange(existing);
                first = 1;
                break;
            case CloudBookEditorViewModel.PagePlacement.InsertBefore:
                first = selectedPageNumber ?? 1;
                break;
            case CloudBookEditorViewModel.PagePlacement.InsertAfter:
                first = (selectedPageNumber ?? last) + 1;
                break;
            default:
                first = last + 1;
                break;
        }
        if (placement != CloudBookEditorViewModel.PagePlacement.Replace)
        {
            foreach (var page in existing.Where(p => p.PageNumber >= first)) page.PageNumber += pages.Count;
        }

        for (var i = 0; i < pages.Count; i++)
        {
            var image = pages[i].ImageData is { } png ? await LocalImageStore.SavePageImageAsync(png) : null;
            db.BookPages.Add(new BookPage
            {
                BookId = book.Id,
                PageNumber = first + i,
                OcrText = pages[i].Text,
                ImageUri = image,
                CreatedAt = DateTime.UtcNow,
            });
        }
        await db.SaveChangesAsync();
    }
}
