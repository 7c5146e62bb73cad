namespace AlmeBex.Core.Recording;

/// <summary>How much of a page its latest take was heard reading.</summary>
public sealed record HeardProgress
{
    public int HeardThroughIndex { get; init; }
    public int HeardClearCount { get; init; }
    /// <summary>Saved takes of the page read in English.</summary>
    public int EnglishGatesCompleted { get; init; }
}
