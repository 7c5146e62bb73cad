namespace AlmeBex.Core.Library;

/// <summary>A page's id, book and recognised text.</summary>
public sealed record PageTextStub(Guid PageId, Guid BookId, string? OcrText);

/// <summary>Page text for whole books, without the rest of the page rows.</summary>
public interface IPageTextSource
{
    Task<IReadOnlyList<PageTextStub>> GetAsync(IReadOnlyCollection<Guid> bookIds, CancellationToken ct = default);

    Task<IReadOnlyDictionary<Guid, string>> GetOcrForBookAsync(IReadOnlyCollection<Guid> pageIds, CancellationToken ct = default);
}
