using AlmeBex.Core.CloudBackend.Enrichment;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// A book an import makes under an id it chose itself, so page rows can name the book before the
/// import is finished. The book starts as a draft without pages.
/// </summary>
public sealed record AtomicBookImport
{
    public Guid BookId { get; init; }
    public required DerivedBookMetadata InitialMetadata { get; init; }
    public string? Language { get; init; }
    public int PageCount { get; init; }
    public bool HasPhoneticAid { get; init; }
}

/// <summary>Whether the create call made the book or found it made by an earlier try.</summary>
public enum ImportCreationStatus
{
    Created,
    Existing,
}

public sealed record AtomicImportCreation(Guid BookId, ImportCreationStatus Status);

/// <summary>How a batch of page rows meets the rows already there.</summary>
public enum ReplaceMode
{
    /// <summary>Rows with the same page numbers are replaced.</summary>
    Replace,
    /// <summary>Rows are added after what is there.</summary>
    Append,
}

/// <summary>One page row of an import batch.</summary>
public sealed record ImportedPageRow(
    int PageNumber,
    string? ImageBlobPath,
    string? OriginalOcrText,
    string? ReferenceText,
    string? TextSource);
