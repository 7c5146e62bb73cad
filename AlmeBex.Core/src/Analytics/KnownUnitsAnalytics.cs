namespace AlmeBex.Core.Analytics;

/// <summary>One practice attempt's reading content as fed into known-unit counting (design.md §6.1.3).</summary>
/// <param name="At">The attempt's <c>CompletedAt</c> when set, otherwise its <c>StartedAt</c> (design.md §6.1.4).</param>
/// <param name="Language">The reading's own learning language (design.md §4.1).</param>
/// <param name="Alignment">The reading's character units in order, each a base with its optional reading.</param>
public sealed record KnownUnitsReading(
    DateTimeOffset At,
    string Language,
    IReadOnlyList<AlmeBex.Core.Models.CharAlignment> Alignment);

/// <summary>One cumulative-known-units growth point — the count of known units at the end of <see cref="Date"/>'s window (design.md §3.5.12).</summary>
public sealed record KnownUnitsPoint(DateOnly Date, int Known)
{
    /// <summary>A recognised-words point: <paramref name="known"/> words recognised on <paramref name="bookId"/>'s runs, dated by their last asked word.</summary>
    public KnownUnitsPoint(Guid? bookId, int known, int question, double scorePercent,
        IReadOnlyList<AlmeBex.Core.Recall.RecognisedWordsPoint> points, AlmeBex.Core.Recall.RecognisedRun run)
        : this(points.Count == 0 ? DateOnly.FromDateTime(DateTime.Today) : points.Max(p => p.Date), known)
    {
        BookId = bookId;
        Question = question;
        ScorePercent = scorePercent;
        Run = run;
    }

    public Guid? BookId { get; }
    public int Question { get; }
    public double ScorePercent { get; }
    public AlmeBex.Core.Recall.RecognisedRun? Run { get; }

    /// <summary>The asked words behind a recognised-words point; empty for a known-units point.</summary>
    public IReadOnlyList<AlmeBex.Core.Recall.RecognisedWordsPoint> Results => Run?.Results ?? [];

    /// <summary>The words counted (<see cref="Known"/>).</summary>
    public int Darab => Known;
}

/// <summary>One growth series of known units — words or characters — in one learning language.</summary>
public sealed record KnownUnitsSeries
{
    /// <summary>The learning language whose words or characters this series counts.</summary>
    public required string Language { get; init; }

    /// <summary>Whether <see cref="Language"/> is counted per character — <see langword="false"/> for a word-unit series.</summary>
    public required bool UsesCharacterUnits { get; init; }

    /// <summary>Distinct units in first-encounter order.</summary>
    public required IReadOnlyList<string> Known { get; init; }

    /// <summary>Total encounters across the filtered history, with repeats (design.md §6.1.4).</summary>
    public required int Encountered { get; init; }

    /// <summary>Cumulative growth at fixed calendar-window boundaries from <see cref="FirstDay"/> to today, zero-filled (design.md §3.5.12).</summary>
    public required IReadOnlyList<KnownUnitsPoint> Growth { get; init; }

    /// <summary>Calendar day the growth series starts from.</summary>
    public required DateOnly FirstDay { get; init; }

    /// <summary>The number of filtered readings in this language (design.md §6.1.4) — distinct from <see cref="Encountered"/>, which counts the units they carry.</summary>
    public required int ReadingCount { get; init; }

    /// <summary>The current known-total — the last <see cref="Growth"/> point's value, since it is the cumulative total at today.</summary>
    public int KnownCount => Growth[^1].Known;
}
