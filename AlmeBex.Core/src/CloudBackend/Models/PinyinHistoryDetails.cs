using System.Text.Json;
using AlmeBex.Core.Games;

namespace AlmeBex.Core.CloudBackend.Models;

/// <summary>One item's outcome in a game result: the item id, whether it was got right, and its stored JSON.</summary>
public sealed record ItemBreakdown(string? ItemId, bool Succeeded, object? Detail);

/// <summary>One answered card of a word-list test, read from the test's stored items.</summary>
public sealed record WordListTestAttempt(
    string Word,
    string? ItemId,
    bool? Summoned,
    double Frequency,
    double Correct,
    bool? Hesitated,
    bool? SlowTap);

/// <summary>
/// What a game result's details JSON says about the round:
/// <c>{"game": slug, "profile": id, "deferred": bool, "items": [{"id": ..., "ok": bool, ...}], "rounds": [...]}</c>.
/// </summary>
public static class GameResultDetails
{
    extension(GameResult result)
    {
        /// <summary>The game's slug (<see cref="WellKnownGames"/>); null when the details don't name it.</summary>
        public string? GameSlug => ReadString(result.DetailsJson, "game");

        /// <summary>The tokenization profile the rounds were recorded under.</summary>
        public string? Profile => ReadString(result.DetailsJson, "profile");

        /// <summary>The recall protocol a recall run was recorded under; null for a game's result.</summary>
        public string? Protocol => ReadString(result.DetailsJson, "protocol");

        /// <summary>True when the result was stored before it was final.</summary>
        public bool? Deferred => Read(result.DetailsJson, "deferred") is { ValueKind: JsonValueKind.True or JsonValueKind.False } v
            ? v.GetBoolean() : null;

        /// <summary>The per-item outcomes; null when the details hold no items.</summary>
        public ItemBreakdown[]? ByItem => Read(result.DetailsJson, "items") is { ValueKind: JsonValueKind.Array } items
            ? items.EnumerateArray()
                .Where(i => i.ValueKind == JsonValueKind.Object)
                .Select(i => new ItemBreakdown(
                    i.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String ? id.GetString() : null,
                    i.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True,
                    i))
                .ToArray()
            : null;
    }

    extension(WordListTest test)
    {
        /// <summary>
        /// The test's answered cards (its <c>{"items": [...]}</c> details): the card's pinyin is its item id,
        /// a card with something heard was graded, the alignment is its partial score.
        /// </summary>
        public WordListTestAttempt[]? Attempts
        {
            get
            {
                if (Read(test.DetailsJson, "items") is not { ValueKind: JsonValueKind.Array } items)
                    return null;
                return items.Deserialize<List<WordListItemOutcome>>()?
                    .Select(o => new WordListTestAttempt(o.Text, o.Pinyin, Summoned: o.Said.Length > 0,
                        Frequency: o.AlignmentPct / 100.0, Correct: o.Correct ? 1 : 0, Hesitated: null, SlowTap: null))
                    .ToArray();
            }
        }
    }

    extension(SpellingSession session)
    {
        /// <summary>The game rounds kept with the session; a <c>spelling_sessions</c> row keeps none, so null.</summary>
        public GameResult[]? Games => null;
    }

    private static JsonElement? Read(string? json, string name)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty(name, out var v)
                ? v.Clone() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? ReadString(string? json, string name) =>
        Read(json, name) is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;
}
