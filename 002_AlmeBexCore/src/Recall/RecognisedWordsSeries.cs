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
}
