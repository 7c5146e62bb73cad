/*
 * Tests for read-aloud scoring, the cached licence service, spelling marks, character composition,
 * the debounced save engine and single-flight runs. The licence tests share one static family id.
 * Each builds its service through Build, which gives it a new temporary cache folder, a clock the
 * test moves by hand and a fake server that counts its calls. A test can therefore age a cache
 * entry without waiting and assert whether the server was asked.
 */
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Connectivity;
using AlmeBex.Core.CloudBackend.License;
using AlmeBex.Core.Editing;
using AlmeBex.Core.Models;
using AlmeBex.Core.Reading;
using AlmeBex.Core.Spelling;
using AlmeBex.Core.Text;
using AlmeBex.Core.Threading;
using AlmeBex.Licensing.Contracts;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace AlmeBex.Tests;

public class CoreTests
{
    [Fact]
    public void ReadAloudIsAlignedAndScoredAgainstItsReference()
    {
        // The reference has six words and the reading has seven; the expected result shows that
        // case and the full stop are ignored, so "The" matches "the" and "mat." matches "mat".
        var (score, alignment) = ReadingScoreCalculator.CalculateAnalyzed(
            "The cat sat on the mat.", "the cat sat on a mat today", "en");

        // There is one entry per aligned word: four matches, "the" read as "a" is a substitution,
        // "mat" matches, and the extra "today" is an insertion with no reference word.
        Assert.Equal(
            [AlignmentType.Match, AlignmentType.Match, AlignmentType.Match, AlignmentType.Match,
             AlignmentType.Substituted, AlignmentType.Match, AlignmentType.Inserted],
            alignment.Select(a => a.Kind));
        Assert.Equal((6, 5, 0, 1, 1), (score.Expected, score.Correct, score.Missed, score.Substituted, score.Inserted));
        // Only correct reference words count, so 5 of 6 gives 83.33 percent; the insertion does
        // not lower it.
        Assert.Equal(100.0 * 5 / 6, score.ScorePct, 6);

        // For "zh" each character is one unit and the closing punctuation is not counted, so four
        // are expected and the skipped 爱 is the one missed.
        var (chinese, _) = ReadingScoreCalculator.CalculateAnalyzed("我爱读书。", "我读书", "zh");
        Assert.Equal((4, 3, 1), (chinese.Expected, chinese.Correct, chinese.Missed));
    }

    /// <summary>
    /// The fake family context and every saved cache entry use this id, so the service looks up the
    /// same key the test wrote.
    /// </summary>
    private static readonly Guid Family = Guid.NewGuid();

    private static LicenseInfo Licence(string tier) =>
        new() { FamilyId = Family, Tier = tier, Status = LicenseStatuses.Active, ValidUntil = DateTimeOffset.UtcNow.AddDays(30) };

    /// <summary>
    /// Time moves only when a test sets Now, which ages cache entries past FileLicenseCache.MaxAge
    /// without waiting.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now = DateTimeOffset.UtcNow;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    private sealed class Online(LicenseInfo licence) : ILicenseService
    {
        public int Calls;
        public Task<LicenseInfo> GetAsync(CancellationToken ct = default) { Calls++; return Task.FromResult(licence); }
    }

    private sealed class Network(bool online) : IConnectivity
    {
        public bool IsOnline => online;
        public event EventHandler<bool>? Changed;
    }

    private sealed class CurrentFamily : ICurrentFamilyContext
    {
        public Guid? Uid => Family;
        public Task<Guid?> GetFamilyIdAsync(CancellationToken ct = default) => Task.FromResult<Guid?>(Family);
    }

    /// <summary>
    /// A new temporary directory per call keeps each test's cache apart, and the server's tier is
    /// "server", so a result shows whether it came from the server or the cache.
    /// </summary>
    private static (CachedLicenseService Service, FileLicenseCache Cache, Online Server, Clock Clock) Build(bool online)
    {
        var clock = new Clock();
        var cache = new FileLicenseCache(Directory.CreateTempSubdirectory("almebex-licence-").FullName, clock);
        var server = new Online(Licence("server"));
        var service = new CachedLicenseService(server, cache, new Network(online), new CurrentFamily(),
            NullLogger<CachedLicenseService>.Instance);
        return (service, cache, server, clock);
    }

    [Fact]
    public async Task FreshCachedLicenceIsServedWithoutAskingTheServer()
    {
        var (service, cache, server, _) = Build(online: true);
        cache.Save(Family, Licence("cached"));

        Assert.Equal("cached", (await service.GetAsync()).Tier);
        Assert.Equal(0, server.Calls);
    }

    [Fact]
    public async Task OnlineWithoutFreshCacheFetchesAndCachesTheLicence()
    {
        var (service, cache, server, _) = Build(online: true);

        Assert.Equal("server", (await service.GetAsync()).Tier);
        Assert.Equal(1, server.Calls);
        Assert.Equal("server", cache.TryLoad(Family)?.Tier);
    }

    [Fact]
    public async Task OfflineFallsBackToAnExpiredCacheEntry()
    {
        var (service, cache, server, clock) = Build(online: false);
        cache.Save(Family, Licence("cached"));
        // This moves the clock an hour past MaxAge, so the entry is stale when it is served
        // offline.
        clock.Now += FileLicenseCache.MaxAge + TimeSpan.FromHours(1);

        Assert.Equal("cached", (await service.GetAsync()).Tier);
        Assert.Equal(0, server.Calls);
    }

    [Fact]
    public async Task OfflineWithNoCacheThrows()
    {
        var (service, _, _, _) = Build(online: false);

        await Assert.ThrowsAsync<HttpRequestException>(() => service.GetAsync());
    }

    [Fact]
    public void SpellingMarksPreferTheParentsOverrideThenTheAutomaticMark()
    {
        SpellingMarks.SpellingWordOutcome[] words = [new(false, 40, 100), new(false, 40, null), new(true, null, null), new(null, null, null)];

        // The third value wins over the second (100, not 40). The second is used when the third is
        // null, true with no marks counts as 100, and all null gives no mark.
        Assert.Equal([100d, 40d, 100d, null], words.Select(SpellingMarkFormat.WordMark));
        // Words with no mark are left out of the average: (100 + 40 + 100) / 3 = 80.
        Assert.Equal(80, SpellingMarkFormat.OverallMark(words));
        Assert.Equal("Good work — most words are right.", SpellingMarkFormat.HeadlineComment(words));
    }

    [Fact]
    public void ShippedCompositionTableGivesACharactersRadicalAndStrokes()
    {
        var he = new CharacterCompositionService().Of("河")!;

        // 河 is listed under radical 85, 水, with 5 strokes beyond the radical, which makes 8 in
        // all.
        Assert.Equal(("水", "water", 85, 5, 8), (he.Radical.Glyph, he.Radical.Meaning, he.RadicalNumber, he.ResidualStrokes, he.TotalStrokes));
    }

    [Fact]
    public async Task EditsMadeWhileTheirSavesAwaitAreSavedByTheNextFlushAndAThrowingSaveBlocksNoLaterOne()
    {
        var engine = new DebouncedSaveEngine<string>();
        var (title, text, saved) = ("title 1", "text 1", new List<string>());
        engine.Touched(() => (true, false), () => { }, () => { });
        engine.Touched("page", () => { }, () => { });
        // The book editor's autosave: the title and the page are typed on while their saves are on their way.
        Task<FlushOutcome> FlushAsync() => engine.FlushAsync(
            async () => { saved.Add(title); title = "title 2"; engine.Touched(() => (true, false), () => { }, () => { }); await Task.Yield(); return true; },
            async page => { saved.Add(text); text = "text 2"; engine.Touched(page, () => { }, () => { }); await Task.Yield(); return true; },
            () => { }, CancellationToken.None);

        // In the first flush each saver records the current value, changes it and touches its item
        // again before its own save completes.
        await FlushAsync();
        // The touches made during the first flush must outlast it, so this flush saves the second
        // values.
        await FlushAsync();
        Assert.Equal(["title 1", "text 1", "title 2", "text 2"], saved);

        // A save that throws (an IO error) leaves the next pass free to save.
        await Assert.ThrowsAsync<IOException>(() => engine.FlushAsync(null, _ => throw new IOException(), () => { }, CancellationToken.None));
        Assert.Equal(FlushOutcome.Saved, await engine.FlushAsync(() => Task.FromResult(true), _ => Task.FromResult(true), () => { }, CancellationToken.None));
    }

    [Fact]
    public async Task ASingleFlightRunIsAwaitedWithItsFailure()
    {
        var (flight, done) = (new SingleFlight(), false);

        // RunAsync does not return until the delegate, with its 50 ms delay, has finished.
        await flight.RunAsync(async () => { await Task.Delay(50); done = true; });

        Assert.True(done);
        // The delegate's exception reaches the caller of RunAsync.
        await Assert.ThrowsAsync<IOException>(() => flight.RunAsync(() => throw new IOException()));
    }
}
