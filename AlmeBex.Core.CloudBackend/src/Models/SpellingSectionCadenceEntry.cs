namespace AlmeBex.Core.CloudBackend.Models;

/// <summary>How many times, and when last, a book section was practised in one mode.</summary>
public sealed record SpellingSectionCadenceEntry(
    Guid BookId,
    int? SectionIndex,
    string Mode,
    int TimesDone,
    DateTimeOffset? LastDoneAt);
