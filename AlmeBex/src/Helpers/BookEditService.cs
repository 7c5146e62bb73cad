/*
 * Applies edits to a single book record in the editor store. Each public method wraps its field
 * assignments in a delegate and hands it to UpdateAsync, which loads the book by id, runs the
 * delegate on it and then saves once. UpdateBookAsync sets six fields in one delegate, so they are
 * saved together.
 */
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Data;

namespace AlmeBex.Helpers;

/// <summary>Writes one book's editable fields to the editor's store; a sync sends them on.</summary>
public static class BookEditService
{
    public static Task UpdateTitleAsync(EditorStore db, Guid bookId, string title) => UpdateAsync(db, bookId, b => b.Title = title);

    public static Task UpdateCategoryAsync(EditorStore db, Guid bookId, string category) => UpdateAsync(db, bookId, b => b.Category = category);

    public static Task UpdateGradeAsync(EditorStore db, Guid bookId, string grade) => UpdateAsync(db, bookId, b => b.Grade = grade);

    public static Task UpdateSourceAsync(EditorStore db, Guid bookId, BookSource source) => UpdateAsync(db, bookId, b => b.Source = source);

    public static Task UpdateYearAsync(EditorStore db, Guid bookId, int? year) => UpdateAsync(db, bookId, b => b.Year = year);

    public static Task UpdateSummaryAsync(EditorStore db, Guid bookId, string summary) => UpdateAsync(db, bookId, b => b.Summary = summary);

    /// <summary>
    /// The characters are joined into one string in the order given, with no deduplication; an
    /// empty sequence stores an empty string.
    /// </summary>
    public static Task UpdateCollectableCharsAsync(EditorStore db, Guid bookId, IEnumerable<char> chars) =>
        UpdateAsync(db, bookId, b => b.CollectableChars = string.Concat(chars));

    public static Task UpdateBookAsync(EditorStore db, Guid bookId, string title, string author, string category, string tag,
        BookStatus status, string grade) =>
        UpdateAsync(db, bookId, b =>
        {
            b.Title = title;
            b.Author = author;
            b.Category = category;
            b.Tag = tag;
            b.Status = status;
            b.Grade = grade;
        });

    private static async Task UpdateAsync(EditorStore db, Guid bookId, Action<Book> change)
    {
        // A missing id throws before the change runs, so nothing is saved for it.
        var book = await db.Books.FindAsync(bookId) ?? throw new InvalidOperationException($"Book {bookId} is not in the editor.");
        change(book);
        await db.SaveChangesAsync();
    }
}
