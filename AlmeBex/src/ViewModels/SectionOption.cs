using System.Collections.Generic;
using AlmeBex.Core.Text;

namespace AlmeBex.ViewModels;

/// <summary>
/// One game option over a word unit's cards: a named section, the word
/// list, or the section currently being practiced. A section's index rides
/// along; options that are not a section carry none.
/// </summary>
public sealed class SectionOption
{
    public required string Name { get; init; }

    public required IReadOnlyList<ListCard> Cards { get; init; }

    public int? SectionIndex { get; init; }

    public SectionOption() { }

    /// <summary>An option of the scope picker: its label, its kind, the section it names (a tag), a count line and its 1-based range.</summary>
    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    public SectionOption(string name, SectionScopeKind kind, object? tag, string subtitle, (int Min, int Max) range)
    {
        Name = name;
        Kind = kind;
        Tag = tag;
        Subtitle = subtitle;
        Range = range;
        Cards = [];
        SectionIndex = tag as int?;
    }

    public SectionScopeKind Kind { get; init; } = SectionScopeKind.All;

    public object? Tag { get; init; }

    public string Subtitle { get; init; } = "";

    public (int Min, int Max) Range { get; init; }

    /// <summary>True when the option names the given section (null: no section).</summary>
    public bool Matches(int? section) => Equals(Tag as int?, section);
}

/// <summary>
/// One row of a speaking leaderboard.
/// </summary>
public sealed class LeaderboardRow
{
    public int Rank { get; init; }

    /// <summary>
    /// Defaults to empty rather than null, so a row without a medal still holds a string.
    /// </summary>
    public string MedalEmoji { get; init; } = "";

    public string Name { get; init; }

    public int BestScore { get; init; }

    /// <summary>
    /// Set on its own; nothing here derives it from BestScore.
    /// </summary>
    public string ScoreText { get; init; }

    public bool IsYou { get; init; }
}
