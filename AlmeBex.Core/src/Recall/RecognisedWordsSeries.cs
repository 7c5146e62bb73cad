// 文件路径: AlmeBex.App.Avalonia\AlmeBex.Core\Listening\RecognisedWordsSeries.cs

using System.Diagnostics.CodeAnalysis;

namespace AlmeBex.Core.Recall;

/// <summary>
/// The Listening series: recognised words per language.
/// </summary>
public sealed record RecognisedWordsSeries
{
    public required string Language { get; init; }

    /// <summary>Deduplicated per language.</summary>
    public required IReadOnlyList<string> Recognised { get; init; }

    public required int Asked { get; init; }

    public required int RunCount { get; init; }

    /// <summary>
    /// Counts entries in Recognised, not Asked, so a word recognised repeatedly counts once.
    /// </summary>
    public int RecognisedCount => Recognised.Count;

    /// <summary>The book the listening runs were on; null for runs on no book.</summary>
    public Guid? BookId { get; init; }

    /// <summary>Every asked word of the runs, in the order asked.</summary>
    public IReadOnlyList<RecognisedWordsPoint> Points { get; init; } = [];
}

/// <summary>One asked word of a listening run and whether the listener recognised it.</summary>
public sealed record RecognisedWordsPoint(DateOnly Date, string Word, bool Recognised);

/// <summary>
/// Asked words taken together: <see cref="Darab"/> distinct words recognised, <see cref="Correct"/> of
/// <see cref="Question"/> asked answered, as <see cref="ScorePercent"/>. It counts as a run of its own
/// (true) once it has a recognised word.
/// </summary>
public sealed record RecognisedRun(IReadOnlyList<RecognisedWordsPoint> Results, int Darab, int Correct, int Question,
    double ScorePercent)
{
    public static implicit operator bool(RecognisedRun? run) => run is { Darab: > 0 };
}
