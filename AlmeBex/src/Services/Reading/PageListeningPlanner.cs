using AlmeBex.Core.Recording;

namespace AlmeBex.Services.Reading;

/// <summary>What to put on a page: nothing, its saved take's result, or a score of the take already loaded.</summary>
public enum PageListeningPlan
{
    None,
    ShowSaved,
    Score,
}

public static class PageListeningPlanner
{
    /// <summary>
    /// A page with a saved take shows that take. Otherwise, when score work is allowed and a take
    /// of a saved reading is loaded, that take is scored; else nothing is planned.
    /// </summary>
    public static (string? ImageFile, PageListeningPlan Plan) ForPreviouslyLoadedInput(
        Guid pageId, bool allowScoreWork, string? loadedImageFile, Guid? loadedCaptureHash)
    {
        if (RecordingStore.LoadResult(pageId) is { } saved)
            return (saved.AudioPath, PageListeningPlan.ShowSaved);
        if (allowScoreWork && loadedCaptureHash is not null && ReadingAudioPlayer.Validate(loadedImageFile))
            return (loadedImageFile, PageListeningPlan.Score);
        return (null, PageListeningPlan.None);
    }
}
