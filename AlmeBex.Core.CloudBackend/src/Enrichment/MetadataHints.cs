using System.Text.RegularExpressions;

namespace AlmeBex.Core.CloudBackend.Enrichment;

/// <summary>What is known of a book before it exists: its file, a few pages of its text, loose fields.</summary>
public sealed record MetadataHints
{
    /// <summary>Free-form fields by name, e.g. "original" (the file's title) and "language".</summary>
    public IReadOnlyDictionary<string, string> LooseFields { get; init; } = new Dictionary<string, string>();
    public string? ExtractedText { get; init; }
    public string? FileName { get; init; }
    public int PageCount { get; init; }
}

/// <summary>A new book's first metadata, worked out from its <see cref="MetadataHints"/>.</summary>
public sealed record DerivedBookMetadata(
    string Title,
    string? Language,
    string? SourceFilename,
    string? Extension,
    string? LooksLikeIsbn,
    int PageCount);

/// <summary>Works out a book's first metadata from its hints, without a network call.</summary>
public static partial class MetadataDerivation
{
    public static DerivedBookMetadata Derive(MetadataHints hints)
    {
        var fileName = hints.FileName ?? hints.LooseFields.GetValueOrDefault("original");
        var extension = Path.GetExtension(fileName ?? "") is { Length: > 1 } ext && ext.Length <= 5
            ? ext[1..].ToLowerInvariant()
            : null;
        // The title is the original's, with underscores read as spaces.
        var title = (hints.LooseFields.GetValueOrDefault("original") ?? fileName ?? "").Replace('_', ' ').Trim();
        var language = hints.LooseFields.GetValueOrDefault("language");
        var isbn = hints.ExtractedText is { } text && Isbn().Match(text) is { Success: true } m
            ? m.Groups[1].Value.Replace("-", "").Replace(" ", "")
            : null;
        return new DerivedBookMetadata(
            title.Length > 0 ? title : "Imported book",
            string.IsNullOrWhiteSpace(language) ? null : language,
            fileName,
            extension,
            isbn,
            hints.PageCount);
    }

    /// <summary>An ISBN-13 or ISBN-10 after the word ISBN, digits optionally split by hyphens or spaces.</summary>
    [GeneratedRegex(@"ISBN(?:-1[03])?[:：]?\s*((?:97[89][- ]?)?\d{1,5}[- ]?\d{1,7}[- ]?\d{1,7}[- ]?[\dXx])", RegexOptions.IgnoreCase)]
    private static partial Regex Isbn();
}
