using AlmeBex.Core.Spelling;

namespace AlmeBex.ViewModels;

/// <summary>
/// One not-yet-graded writing session awaiting its photo. Carries the session's target
/// (<see cref="BookId"/>/<see cref="SectionIndex"/>/<see cref="Mode"/>) plus the owning
/// child's id (<see cref="ReaderAuthUserId"/>).
/// </summary>
/// <param name="ReaderAuthUserId">The child's auth id (null for a child with no auth
/// account, or for an account-only login).</param>
public sealed record AwaitingPhotoItem(
    Guid SessionId,
    Guid BookId,
    int? SectionIndex,
    SpellingMode Mode,
    string Language,
    string Display,
    string WhenText,
    Guid? ReaderAuthUserId = null)
{
    /// <summary>
    /// The row's accessible name.
    /// </summary>
    public string AccessibleName => $"{Display}: writing back, {WhenText}";
}
