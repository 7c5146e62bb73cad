using System.Text.Json;
using Microsoft.Extensions.Logging;
using AlmeBex.Core;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Text;

namespace AlmeBex.Services;

/// <summary>
/// Cloud-backed <see cref="IPinyinMasteryService"/>: both the pinyin prompt
/// and the Chinese#-notebook tests, restricted to the profile's grapheme
/// tokenization.
/// </summary>
public sealed partial class PinyinMasteryService : IPinyinMasteryService
{
    /// <summary>
    /// Shared result for "no groups" and for any failure. Callers must not mutate it.
    /// </summary>
    private static readonly IReadOnlySet<string> Empty = new HashSet<string>(StringComparer.Ordinal);
    private const int MaxSpellingSessions = 200;

    private readonly IGameResultRepository _gameResults;
    private readonly IWordListTestRepository _wordListTests;
    private readonly ISpellingSessionRepository _spelling;
    private readonly ILogger<PinyinMasteryService> _logger;

    public PinyinMasteryService(
        IGameResultRepository? gameResults = null,
        IWordListTestRepository? wordListTests = null,
        ISpellingSessionRepository? spelling = null,
        ILogger<PinyinMasteryService>? logger = null)
    {
        // Any repository that is not injected comes from the cloud provider.
        _gameResults = gameResults ?? CloudRepositoryProvider.GetGameResults();
        _wordListTests = wordListTests ?? CloudRepositoryProvider.GetWordListTests();
        _spelling = spelling ?? CloudRepositoryProvider.GetSpellingSessions();
        _logger = logger ?? SerilogLoggerFactory.CreateLogger<PinyinMasteryService>();
    }

    /// <summary>
    /// Every exception is caught below, cancellation included, so callers get the empty set rather
    /// than an exception.
    /// </summary>
    public async Task<IReadOnlySet<string>> AttemptsAsync(
        TokenizationProfile profile, CancellationToken ct)
    {
        try
        {
            var groups = PinyinMastery.TokenGroups(profile);
            // A profile with no token groups cannot match anything, so no repository is read.
            if (groups.Count == 0) return Empty;

            var records = await _gameResults.GetByGameAsync(WellKnownGames.Pinyin, ct);
            var attempts = new List<PinyinAttempt>();
            foreach (var record in records)
            {
                ct.ThrowIfCancellationRequested();
                // Accuracy is stored as a percentage: 85 becomes 0.85.
                var a = record.AccuracyPct / 100.0;
                foreach (var token in record.ByItem
                             ?? Array.Empty<ItemBreakdown>())
                {
                    // Items with no id, or an id outside this profile's groups, are skipped.
                    if (token.ItemId is not { Length: > 0 } id
                        || !groups.ContainsKey(id))
                        continue;
                    // JSON numbers (`into`/`sofar`) arrive as JsonElement
                    // after the ByItem round-trip.
                    var into = TokenNumber(token.Detail, "into")
                        ?? (token.Succeeded ? 1 : 0);
                    // Without stored numbers the outcome decides: a success counts as into=1,
                    // sofar=0, and a failure as into=0, sofar=1.
                    var sofar = TokenNumber(token.Detail, "sofar")
                        ?? (token.Succeeded ? 0 : 1);
                    // One item can add both a miss and a head-out attempt from the same record.
                    if (sofar > 0)
                        attempts.Add(new PinyinAttempt(id, a, HeadOut: false,
                                                       record.PlayedAt));
                    if (into == 1)
                        attempts.Add(new PinyinAttempt(id, a, HeadOut: true,
                                                       record.PlayedAt));
                }
            }

            // The enrolment flow's own tests, each attempt mapped to its own
            // token by the character it answered — graded attempts only; a
            // skipped one says nothing about the sound.
            var tests = await _wordListTests.GetByListAsync(
                WellKnownLists.Chinese, ct);
            foreach (var test in tests)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var attempt in test.Attempts
                             ?? Array.Empty<WordListTestAttempt>())
                {
                    // Only attempts with Summoned set to true, whose character resolves to a token
                    // in this profile, count.
                    if (attempt.Summoned != true
                        || PinyinMastery.IdForCharacter(
                            groups, attempt.Word,
                            PinyinMastery.PrimaryReadingOf(attempt.ItemId)) is not { } id)
                        continue;
                    var freq = PinyinMastery.SlowMeansPartial
                        ? attempt.Frequency : attempt.Correct;
                    // A no-answer (head-out) is only what an opt-out suite
                    // records — every pinyin game records zero-tile submits,
                    // and its comprehension reaches the prior through the
                    // per-tile outcomes above; here it would double-count.
                    if (attempt.Hesitated == true
                        || PinyinMastery.SlowMeansPartial
                           && attempt.SlowTap == true)
                        attempts.Add(new PinyinAttempt(id, freq, HeadOut: true,
                                                       test.TakenAt));
                    // Only partial or wrong answers add a plain attempt. A full 1 adds one only
                    // through the head-out branch above.
                    if (freq < 1)
                        attempts.Add(new PinyinAttempt(id, freq, HeadOut: false,
                                                       test.TakenAt));
                }
            }

            // The spelling games, each attempt mapped to its own token by the
            // character it answered — the result's first round carries the
            // profile's addressing, so each round's evidence is resolved
            // through `byTarget`, which only carries addresses phonotactically
            // legal under that profile; one set's illegal address (e.g.
            // Taiwanese Zhuyin 'ㄓㄥ') otherwise poisoned the entire import.
            var sessions = await _spelling.GetRecentAsync(ct);
            foreach (var session in sessions)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var game in session.Games ?? Array.Empty<GameResult>())
                {
                    // Only the three spelling games count, and deferred results are ignored.
                    if (game.GameSlug is not
                            (WellKnownGames.SpellKey or WellKnownGames.SpellYin
                             or WellKnownGames.SpellJyutPing)
                        || game.Deferred == true)
                        continue;
                    // Rounds recorded under another tokenization profile are skipped.
                    if (game.Profile != profile.Id)
                        continue;
                    AddCardOutcomes(attempts, game.DetailsJson, session.StartedAt);
                }
            }
            return PinyinMastery.SurvivingAttempts(attempts);
        }
        catch (Exception ex)
        {
            // Logged and swallowed, so the prompt runs without history instead of failing.
            _logger.LogWarning(ex, "Pinyin mastery read failed; prompting without history");
            return Empty;
        }
    }

    /// <summary>
    /// One session's "Pinyin" result, folded into its tokens: per round, the
    /// first pick decides (level 1 = stuck one step short of the reading,
    /// level 2 = head-out) unless the round caps at the one-meaning card,
    /// where what remains is the reading itself and — spelling-specific — a
    /// barking second pick says the sound was there but unsettled.
    /// </summary>
    private static void AddCardOutcomes(
        List<PinyinAttempt> into, string? detailsJson, DateTimeOffset at)
    {
        // Null or malformed JSON, or a result with no rounds, adds nothing.
        if (detailsJson is null) return;
        SpellDetails? details;
        try
        {
            details = JsonSerializer.Deserialize<SpellDetails>(detailsJson);
        }
        catch (JsonException)
        {
            return;
        }
        if (details?.Rounds is not { Length: > 0 } rounds) return;
        // Only this session's evidence — never the stored aggregates, which
        // older versions of Pronunciation context might have written from cards no session here covers.
        var byAddress = new Dictionary<string, (int Into, int SoFar, bool Barked)>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var round in rounds)
        {
            // Rounds already credited, and rounds without a target id, are skipped.
            if (round.Credited == true || round.Target?.ItemId is not { Length: > 0 })
                continue;
            // A round with no picks is treated as level 1, which is never full credit.
            var level = round.Picks is { Length: > 0 }
                ? round.Picks[0].Address.Level : 1;
            // State carries across rounds of the same item within this session.
            var (prev0, prev, barked) = byAddress.TryGetValue(
                round.Target.ItemId, out var seen) ? seen : (0, 0, false);
            double performance;
            // Meaning-capped rounds give 0 at level 1 or above. At level 0 they give 1, or 0.5
            // when there are two or more picks and the last one is barking.
            if (round.Cap is PinyinProgressions.MeaningMcq or PinyinProgressions.MeaningFill)
            {
                // No reading shown yet, so a miss records the dictionary
                // reading as an enrolment does.
                if (level >= 1)
                    performance = 0;
                else
                {
                    performance = round.Picks is { Length: >= 2 }
                                  && WordListTestGrader.IsBarking(
                                      round.Picks[^1].Address, level)
                        ? 0.5 /*settled-but-unsure: counts as a settled two-def sound*/
                        : 1;
                    barked = barked || performance == 0.5;
                }
            }
            else
            {
                // Level 0 gives 0.5 + 0.5/2 = 0.75. Level 1 gives 0.5 + 0.5/3 ≈ 0.667. Level 2 and
                // above give 0. None of these reach full credit.
                performance = level >= 2 ? 0 : 0.5 + 0.5 / (level + 2);
            }
            // No below-zero-sofar correct: the ladder boots only past 50%
            // credit, so a run of soft catches must not read as immunity.
            if (performance > 0 && prev == 0 && prev0 < 2) prev0++;
            // Only a full-credit round keeps the count and clears misses. Any lower score zeroes
            // the count and adds a miss.
            byAddress[round.Target.ItemId] = (
                performance >= 1 ? prev0 : 0,
                performance >= 1 ? 0 : prev + 1,
                barked);
        }
        foreach (var (itemId, state) in byAddress)
        {
            // One 0.5 miss attempt per item, however many misses it had.
            if (state.SoFar > 0)
                into.Add(new PinyinAttempt(itemId, Accuracy: 0.5, HeadOut: false, at));
            // A success is emitted only when the count is exactly 1. A barked item is emitted as a
            // 0.5 head-out.
            if (state.Into == 1)
                into.Add(new PinyinAttempt(itemId, state.Barked ? 0.5 : 1.0, HeadOut: state.Barked, at));
        }
    }

    /// <summary>A JSON number at <paramref name="name"/>, straight or as the
    /// <see cref="JsonElement"/> a breakdown's <c>details</c> round-trips to.</summary>
    private static int? TokenNumber(object? detail, string name) => detail switch
    {
        JsonElement { ValueKind: JsonValueKind.Object } obj
            when obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            => v.TryGetInt32(out var i) ? i : null,
        IDictionary<string, object?> d when d.TryGetValue(name, out var v)
            => TokenNumber(v, name == name ? name : name)
               ?? (v is IConvertible c ? Convert.ToInt32(c) : null),
        IConvertible c => Convert.ToInt32(c),
        _ => null,
    };
}
