namespace AlmeBex.Models;

/// <summary>Someone with a score, compared with the others it is shown beside.</summary>
public interface IActor
{
    int? Score { get; }

    IReadOnlyList<IActor> Actors { get; }
}

public static class Actor
{
    /// <summary>
    /// How far <paramref name="score"/> lies from the mean of the others' scores, one letter a
    /// 10 points (at most 4): "D" below, "u" above, empty when level; null when a score is missing.
    /// </summary>
    public static string? GetDelta(int? score, IReadOnlyList<IActor> actors)
    {
        var others = actors.Where(a => a.Score is not null).Select(a => a.Score!.Value).ToList();
        if (score is null || others.Count == 0) return null;
        var diff = score.Value - others.Average();
        return new string(diff < 0 ? 'D' : 'u', (int)Math.Min(4, Math.Abs(diff) / 10));
    }
}
