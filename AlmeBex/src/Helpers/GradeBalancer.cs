using AlmeBex.Core.Grading;

namespace AlmeBex.Helpers;

/// <summary>Grades character lists by the HSK 3.0 bands of their characters.</summary>
public static class GradeBalancer
{
    /// <summary>The mean band of the listed characters the HSK list knows, rounded ("" when it knows none).</summary>
    public static string CalculateAverageGrade(IEnumerable<string> targets)
    {
        var bands = targets.SelectMany(t => t.EnumerateRunes())
            .Select(r => HskCharacterData.Default.Hsk3Band(r.Value))
            .OfType<int>()
            .ToList();
        return bands.Count == 0 ? "" : Math.Round(bands.Average(), MidpointRounding.AwayFromZero).ToString("0");
    }
}
