using System;

namespace AlmeBex.Core.Navigation;

/// <summary>
/// IntervalIndex is null when no account-wide interval was remembered; a reader's own account keeps
/// its interval per learner in PerLearnerIntervals.
/// </summary>
public sealed record ReadingPortfolioSelection(
    Guid? ReaderId,
    int? IntervalIndex,
    bool IncludeEchoReads = false,
    string? LanguageCode = null)
{
    public Guid? SelectedReaderId => ReaderId;

    public string? BookLanguageCode => LanguageCode;

    /// <summary>The interval picked for each learner, keyed by reader id.</summary>
    public IReadOnlyDictionary<Guid, int> PerLearnerIntervals { get; init; } = new Dictionary<Guid, int>();
}
