using System;

namespace AlmeBex.Core.Navigation;

/// <summary>
/// Portfolio selection replayed when the destination is a word list.
/// </summary>
public sealed record WordListPortfolioSelection(
    Guid? ReaderId,
    Guid? ListId,
    int? SectionIndex,
    string? LanguageCode = null);
