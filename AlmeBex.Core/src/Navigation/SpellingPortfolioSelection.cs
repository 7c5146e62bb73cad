using System;

namespace AlmeBex.Core.Navigation;

/// <summary>
/// Portfolio/deep-link selection replayed by Spell's Custom section.
/// </summary>
public sealed record SpellingPortfolioSelection(
    Guid? ReaderId,
    Guid? SetId,
    int? SectionIndex,
    string? LanguageCode = null);
