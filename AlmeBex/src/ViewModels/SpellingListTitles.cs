using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Data.Repositories;

namespace AlmeBex.ViewModels;

/// <summary>
/// The resolved section titles per spelling list, read from the library's pages with the
/// bundled spelling books as fallback.
/// </summary>
internal sealed partial class SpellingListTitles(
    IPageRepository pages,
    ILogger logger,
    ISpellingBookRepository? spellingBooks = null)
{
    private readonly IPageRepository _pages = pages;
    private readonly ILogger _logger = logger;
    private readonly ISpellingBookRepository? _spellingBooks = spellingBooks;
    private readonly Dictionary<Guid, IReadOnlyList<string>> _titles = new();

    /// <summary>Titles for no list, before a book is chosen.</summary>
    public static SpellingListTitles Empty { get; } =
        new(null!, Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance);

    /// <summary>The heading over the skipped words, or null when there are none.</summary>
    public static string? WordsSkippedHeader(int count) =>
        count == 0 ? null : count == 1 ? "1 word skipped" : $"{count} words skipped";

    /// <summary>The heading over the skip proposals waiting for a decision, or null when there are none.</summary>
    public static string? SkipProposalsHeader(int count) =>
        count == 0 ? null : count == 1 ? "1 skip waiting for approval" : $"{count} skips waiting for approval";

    /// <summary>
    /// Seeds a book's titles from freshly loaded data.
    /// </summary>
    public void Seed(Guid bookId, IEnumerable<string> titles)
    {
        // A null sequence throws before any stored titles change.
        ArgumentNullException.ThrowIfNull(titles);

        // Replaces any earlier titles for this book with a new collection, so later changes to the
        // source sequence do not reach it.
        _titles[bookId] = [.. titles];
    }
}
