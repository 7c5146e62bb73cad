using AlmeBex.Core.Recording;

namespace AlmeBex.Core.Transcription;

/// <summary>Reads the saved page takes to tell whether a page's saved analysis still holds.</summary>
public static class ReadingAnalysisSavesClient
{
    /// <summary>
    /// True when the page's newest saved take is of <paramref name="audioPath"/>, scored against
    /// <paramref name="text"/> with the same unit and sentence counts. Reads only; runs off the caller's thread.
    /// </summary>
    public static Task<bool> IsCurrentAsync(Guid pageId, string audioPath, string? text, int unitCount, int sentenceCount) =>
        Task.Run(() => RecordingStore.LoadResult(pageId) is { } saved
            && saved.AudioPath == audioPath
            && saved.ReferenceText == (text ?? "")
            && saved.UnitCount == unitCount
            && saved.SentenceCount == sentenceCount);
}
