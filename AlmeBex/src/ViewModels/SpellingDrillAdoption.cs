using AlmeBex.ViewModels;

namespace AlmeBex.Core.Spelling;

/// <summary>The kinds of practice session the reports count.</summary>
public enum SpellingSessionKind
{
    /// <summary>A spelling list's sessions: practice, test and say-it.</summary>
    Spelling,
    /// <summary>A word list's drills: flash cards, games and read-aloud tests.</summary>
    WordList,
}

/// <summary>How much each kind of drill was taken up: its sessions and their average mark.</summary>
public static class SpellingDrillAdoption
{
    /// <summary>The kind every spelling mode's sessions belong to.</summary>
    public static SpellingSessionKind KindOf(SpellingMode mode) => SpellingSessionKind.Spelling;

    /// <summary>One row per mode of the kinds <paramref name="include"/> takes, in the modes' order: the count of
    /// sessions and their average mark (blank with none marked), labelled by <paramref name="label"/>.</summary>
    public static IEnumerable<ActivityTypeTotalRow> TotalsByKind(IReadOnlyList<SpellingSessionFact> facts,
        Func<SpellingSessionKind, bool> include, Func<SpellingMode, string> label)
    {
        foreach (var mode in Enum.GetValues<SpellingMode>().Where(m => include(KindOf(m))))
        {
            var marks = facts.Where(f => f.Mode == mode).ToList();
            var average = marks.Select(f => f.OverallMark).OfType<double>().DefaultIfEmpty(double.NaN).Average();
            yield return new ActivityTypeTotalRow(label(mode), $"{marks.Count}",
                double.IsNaN(average) ? "" : SpellingMarkFormat.MarkAsPercent(average), marks.Count > 0);
        }
    }
}
