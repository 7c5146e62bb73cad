namespace AlmeBex.ViewModels;

/// <summary>
/// Route parameter for opening a recording. <see cref="BookLanguage"/> carries the book's language; <c>null</c> when
/// it isn't known.
/// </summary>
public sealed record RecordingEditRequest(Guid SessionId, string BookTitle, string? BookLanguage);
