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
}
