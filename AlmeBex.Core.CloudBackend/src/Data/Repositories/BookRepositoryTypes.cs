using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>What a duplicate lookup found: a matching book, and whether its cover hash matched too.</summary>
public sealed record DuplicateCheckResult(bool IsDuplicate, bool CoverMatched);

/// <summary>Whether a delete touched a row, and whether the book's blobs were purged with it.</summary>
public sealed record BookDeletionResult(bool Deleted, bool Purged)
{
    public string? CoverBlobPath { get; init; }
    public string? PdfBlobPath { get; init; }
}

/// <summary>Narrows a library read; a null member does not filter.</summary>
public sealed record BookFilter(BookContentType? ContentType = null, bool IncludeArchived = false);

/// <summary>Metadata edits to a book; a null member leaves the column unchanged.</summary>
public sealed record BookMetadataPatch(
    string? LooksLikeIsbn = null,
    bool? IsbnLookupVetoed = null,
    bool? LooksLikeRestricted = null,
    string? Isbn = null,
    string? Extension = null,
    int? TotalPagesInFile = null,
    string? Title = null,
    string? Author = null,
    string? Summary = null,
    string? TitleTranslated = null,
    BookContentType? ContentType = null);

/// <summary>The fields a new book starts with.</summary>
public sealed record NewBookDraft(
    Guid FamilyId,
    Guid AddedBy,
    string Title,
    string? Author = null,
    BookContentType ContentType = BookContentType.Book,
    BookSource Source = BookSource.Upload,
    string? ContentHash = null,
    string? CoverPHash = null,
    string? Language = null);
