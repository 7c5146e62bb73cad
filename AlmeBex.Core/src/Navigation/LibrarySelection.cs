using System;

namespace AlmeBex.Core.Navigation;

/// <summary>
/// The complete replayable configuration for the Library list/grid editor.
/// </summary>
public sealed record LibrarySelection(
    string SearchText,
    int SortFieldIndex,
    bool SortDescending,
    bool IsGridView,
    string Level,
    // Uploader filter replays library state only.
    Guid? UploaderId,
    string ContentType,
    // Language filter: replays state, like UploaderId.
    string LanguageCode,
    // Read-status filter: completed/remaining/all.
    string? ReadStatus = null,
    Guid? ReadStatusReaderId = null)
{
    /// <summary>A library shown for the first time: no search, first sort field, list view, no filters.</summary>
    public static LibrarySelection Default { get; } = new("", 0, false, false, "", null, "", "");
}
