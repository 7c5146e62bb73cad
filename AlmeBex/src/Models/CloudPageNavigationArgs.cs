namespace AlmeBex.Model;

/// <summary>Where the page the book editor is opened for comes from.</summary>
public enum CloudPageOpenMode
{
    FromBookPhoto,
    FromLocalPdf,
}

/// <summary>
/// Opens the book editor on a book's page (or on a new list) from a book photo or a local PDF. The
/// ids name the book and page it is opened on; a new list leaves them empty.
/// </summary>
public sealed record CloudPageNavigationArgs(Guid? CloudBookId, Guid? CloudPageId, CloudPageOpenMode OpenMode)
{
    /// <summary>Make a new spelling list whose pages come from the photo or the PDF.</summary>
    public bool OpenAsNewSpellingList { get; init; }

    /// <summary>The language of the new list (the one the spelling hub shows).</summary>
    public string Language { get; init; } = "zh";

    /// <summary>Make a new story list (a word list) whose pages come from the photo or the PDF.</summary>
    public bool OpenAsNewStoryList { get; init; }
}
