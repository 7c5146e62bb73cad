/*
 * Record types that carry book and page outcomes, each with an optional defaulted title.
 */
using AlmeBex.Core.Assistant.Actions;

namespace AlmeBex.Services.Editing;

public sealed record EnsureBookResult(Guid? BookId, string? DefaultedTitle);

public sealed record InsertPageResult(
    Guid BookId,
    string? DefaultedTitle,
    Guid PageId,
    string BlobPath,
    string? ReferenceText,
    string? ImageUrl);
