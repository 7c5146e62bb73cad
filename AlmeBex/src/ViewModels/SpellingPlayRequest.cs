using AlmeBex.Core.Spelling;

namespace AlmeBex.ViewModels;

/// <summary>
/// Carries a request to start a spelling game: the mode, the book and section, the language,
/// and optionally the lesson label, the session to continue, the owning child and the origin.
/// </summary>
/// <param name="ReaderAuthUserId">The owning child's auth id, or null for an account-only
/// login with no child.</param>
public sealed record SpellingPlayRequest(
    SpellingMode Mode,
    Guid BookId,
    int? SectionIndex,
    string Language,
    string? LessonLabel = null,
    Guid? SessionId = null,
    Guid? ReaderAuthUserId = null,
    SpellingPlayOrigin Origin = SpellingPlayOrigin.Spelling)
{
    /// <summary>Open the photo picker straight away, to attach a sheet photo to an earlier session.</summary>
    public bool OpenPhotoPicker { get; init; }

    /// <summary>The write stage a word list hands over: writing the words (Write) or writing them unseen (Test).</summary>
    public SpellingMode? WriteStage { get; init; }

    /// <summary>The words a word list hands over to be written, with the request that writes them.</summary>
    public StudyWords? StudyWords { get; init; }
}

/// <summary>A word list's words handed to the spelling page to be written, and the request that starts that run.</summary>
public sealed record StudyWords(SpellingPlayRequest Request, IReadOnlyList<string> Words);

/// <summary>How the spelling page is opened from another page: the page to return to, the stage to open on, and
/// whether it teaches the words the teach session holds.</summary>
public sealed record SpellingNavArgs(object? ReturnTo, string Stage, bool Teach);

/// <summary>The write run a word list hands to the spelling page: set just before the page opens, read when it does.</summary>
public static class WriteFiborSession
{
    /// <summary>The words being taught, and the request that writes them; null before any hand-over.</summary>
    public static StudyWords? Current { get; private set; }

    public static void StartTeach(StudyWords? words) => Current = words;
}
