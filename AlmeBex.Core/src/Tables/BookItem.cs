using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.Tables;

/// <summary>A book as a row of a table or list: its id and the few fields shown and reported.</summary>
public sealed record BookItem(Guid Id, string Title, string? Language, int PageCount, BookStatus Status)
{
    public static BookItem FromDto(Book book) =>
        new(book.Id, book.Title, string.IsNullOrEmpty(book.Language) ? null : book.Language, book.PageCount, book.Status);
}
