using System;

namespace AlmeBex.Core.Navigation;

/// <summary>
/// Unlike the other portfolio selections, IntervalIndex is required and non-nullable.
/// </summary>
public sealed record ReadingPortfolioSelection(
    Guid? ReaderId,
    int IntervalIndex,
    bool IncludeEchoReads = false,
    string? LanguageCode = null);
