namespace AlmeBex.Assessment;

/// <summary>How one line of a reading report went.</summary>
public enum ReportVerdict
{
    Good,
    Fair,
    Poor,
}

/// <summary>How report figures are written out.</summary>
public static class NoteNotation
{
    /// <summary>An accuracy percentage as shown in the results, e.g. 87.4 → "87%".</summary>
    public static string Accuracy(double pct) => $"{Math.Round(Math.Clamp(pct, 0, 100)):0}%";
}
