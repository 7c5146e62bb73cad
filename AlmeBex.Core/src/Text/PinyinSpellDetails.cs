using System.Text.Json.Serialization;

namespace AlmeBex.Core.Text;

/// <summary>The rounds of one pinyin spelling game, as stored in its result's details JSON.</summary>
public sealed record SpellDetails([property: JsonPropertyName("rounds")] SpellRound[]? Rounds);

/// <summary>One round: the item asked, the picks made in order, and the card the round stopped at.</summary>
public sealed record SpellRound(
    [property: JsonPropertyName("target")] SpellTarget? Target,
    [property: JsonPropertyName("picks")] SpellPick[]? Picks,
    [property: JsonPropertyName("cap")] string? Cap,
    [property: JsonPropertyName("credited")] bool? Credited);

public sealed record SpellTarget([property: JsonPropertyName("itemId")] string? ItemId);

public sealed record SpellPick([property: JsonPropertyName("address")] SpellAddress Address);

/// <summary>Where a pick landed: level 0 is the reading itself, each level up one step further from it.</summary>
public sealed record SpellAddress([property: JsonPropertyName("level")] int Level);

/// <summary>The cards a pinyin round can stop at.</summary>
public static class PinyinProgressions
{
    public const string MeaningMcq = "meaning_mcq";
    public const string MeaningFill = "meaning_fill";
}

public static class WordListTestGrader
{
    /// <summary>A later pick is barking when it lands on another level than the round's first pick.</summary>
    public static bool IsBarking(SpellAddress address, int firstLevel) => address.Level != firstLevel;
}
