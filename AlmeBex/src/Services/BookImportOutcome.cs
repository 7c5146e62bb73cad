using AlmeBex.Core.Services;

namespace AlmeBex.Services;

/// <summary>
/// What a book import produced: the new book's id and title, how many pages were
/// pulled out of the source file, how many of those pages yielded no text (and so
/// show the "no text" affordance), and the pages themselves in reading order.
/// Handed back to the Library after a successful import so it can toast an actionable
/// result and open straight into the new book — and so the pages list is at hand for a
/// background OCR pass, without reloading them from the database.
/// </summary>
public sealed record BookImportOutcome(
    Guid BookId,
    string Title,
    int PageCount,
    IReadOnlyList<ImportedPage> Pages,
    int PagesWithoutText = 0);
