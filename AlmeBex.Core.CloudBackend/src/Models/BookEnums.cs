namespace AlmeBex.Core.CloudBackend.Models;

/// <summary>Where a book is in its lifecycle (<c>books.status</c>).</summary>
public enum BookStatus
{
    Draft,
    Published,
    Archived,
}

/// <summary>Who can see a book (<c>books.visibility</c>).</summary>
public enum BookVisibility
{
    Family,
}

/// <summary>How a book came into the library (<c>books.source</c>).</summary>
public enum BookSource
{
    Upload,
}

/// <summary>What a book holds (<c>books.content_type</c>).</summary>
public enum BookContentType
{
    Book,
    Story,
    NonStory,
    List,
    SpellingList,
}

public static class BookContentTypeExtensions
{
    /// <summary>Word lists of either kind.</summary>
    public static bool IsListLike(this BookContentType type) =>
        type is BookContentType.List or BookContentType.SpellingList;
}

/// <summary>Who put a book into the library.</summary>
public enum BookUploaderKind
{
    Family,
    Teacher,
}
