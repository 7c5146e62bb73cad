/*
 * Immutable record grouping a session, segment index, unit bounds and language; instances compare
 * by value.
 */
namespace AlmeBex.ViewModels;

public sealed record CardTrimRequest(Guid SessionId, int SegmentIndex, int FirstUnit, int LastUnit, string BookLanguage);
