namespace AlmeBex.Core.Recording;

/// <summary>Per-page reading progress worked out from the saved page takes in <see cref="RecordingStore"/>.</summary>
public sealed class LibraryStore
{
    public static LibraryStore Shared { get; } = new();

    private static List<PageRecording> Takes(Guid pageId) =>
        RecordingStore.LoadAll()?.Where(r => r.PageId == pageId).ToList() ?? [];

    private static bool IsEnglish(PageRecording r) => r.Language.StartsWith("en", StringComparison.OrdinalIgnoreCase);

    public Dictionary<Guid, HeardProgress> HeardProgressForPages(IReadOnlyCollection<Guid> pageIds)
    {
        var wanted = pageIds.ToHashSet();
        return (RecordingStore.LoadAll() ?? [])
            .Where(r => wanted.Contains(r.PageId))
            .GroupBy(r => r.PageId)
            .ToDictionary(g => g.Key, g =>
            {
                var latest = g.LastOrDefault(r => r.RecordingRole == PracticeRecordingRole.BookPage) ?? g.Last();
                return new HeardProgress
                {
                    HeardThroughIndex = latest.SentencesHeardThrough,
                    HeardClearCount = latest.SentencesHeardClear,
                    EnglishGatesCompleted = g.Count(IsEnglish),
                };
            });
    }

    /// <summary>Per page, the saved takes in which no sentence was heard clearly.</summary>
    public Dictionary<Guid, int> NotHeardAttemptCountsForPages(IReadOnlyCollection<Guid> pageIds)
    {
        var wanted = pageIds.ToHashSet();
        return (RecordingStore.LoadAll() ?? [])
            .Where(r => wanted.Contains(r.PageId) && r.SentencesHeardClear == 0)
            .GroupBy(r => r.PageId)
            .ToDictionary(g => g.Key, g => g.Count());
    }

    public int GetSentenceCount(Guid pageId) => Takes(pageId).LastOrDefault()?.SentenceCount ?? 0;

    /// <summary>
    /// True when the page's latest English take was read against the same text as its latest take
    /// (a page with no English take has none that is out of date).
    /// </summary>
    public bool IsLatestEnglishSpeechSaveCurrent(Guid pageId)
    {
        var takes = Takes(pageId);
        var english = takes.LastOrDefault(IsEnglish);
        return english is null || english.ReferenceText == takes[^1].ReferenceText;
    }

    public bool HasSavedWholeBookProgress(Guid pageId) =>
        Takes(pageId).Any(r => r.RecordingRole == PracticeRecordingRole.WholeBook);

    public DateTimeOffset? GetLastConfirmedAtUtc(Guid pageId) => Takes(pageId).LastOrDefault()?.SavedAt.ToUniversalTime();
}
