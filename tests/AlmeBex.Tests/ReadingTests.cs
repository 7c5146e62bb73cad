/*
 * Runs the reading features through the app's container. It covers a recording cut off mid-take,
 * badges earned by a first perfect whole-book reading, pinyin glossing from the shipped
 * dictionary, and echo reading that speaks a page in parts with a gap after each. A stub speaker
 * records what it is given and when, so the echo test can check both the parts and the gaps.
 */
using System.Diagnostics;
using AlmeBex.Core.Analytics;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.CloudBackend.Oral;
using AlmeBex.Core.Models;
using AlmeBex.Core.Text;
using AlmeBex.Core.Text.Segmentation;
using AlmeBex.Services;
using AlmeBex.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace AlmeBex.Tests;

/// <summary>The reading jobs through the app's container; the badge test needs the local cloud database.</summary>
public class ReadingTests
{
    [Fact]
    public async Task ATakeCutOffMidRecordingReadsBackWithTheAudioHeardSoFar()
    {
        var microphone = Path.Combine(Directory.CreateTempSubdirectory("almebex-mic-").FullName, "mic.wav");
        // sox writes three seconds of a 440 Hz sine, 16 kHz mono 16-bit, to stand in as the
        // microphone input.
        await Process.Start("sox", ["-n", "-r", "16000", "-c", "1", "-b", "16", microphone, "synth", "3", "sine", "440"]).WaitForExitAsync();
        // Set before the host is built, so the container sees the microphone file when it is
        // created.
        Environment.SetEnvironmentVariable("AlmeBex__Devices__MicrophoneWav", microphone);
        using var host = AppServices.Build();
        var take = await host.Services.GetRequiredService<IAudioService>().StartRecordingAsync();
        // Records for about 1.5 s out of the 3 s available, then checks the file while the take is
        // still open.
        await Task.Delay(1500);

        // Never stopped, as when the app is killed: the file reads as what a recovered take hands to recognition.
        var soxi = Process.Start(new ProcessStartInfo("soxi", ["-D", take.FilePath]) { RedirectStandardOutput = true })!;
        // soxi -D prints the duration in seconds, parsed with the invariant culture so the decimal
        // point reads the same in any locale.
        var seconds = double.Parse(await soxi.StandardOutput.ReadToEndAsync(), System.Globalization.CultureInfo.InvariantCulture);
        // The open file must already hold at least a second of audio, but no more than the
        // 3-second source.
        Assert.InRange(seconds, 1.0, 3.0);
        await take.DisposeAsync();
    }

    [Fact]
    public async Task AFirstWholeBookReadingWithAPerfectScoreEarnsItsBadges()
    {
        using var host = AppServices.Build();
        var auth = host.Services.GetRequiredService<IAuthService>();
        await TestAccounts.ConfirmAsync(auth, host.Services.GetRequiredService<Supabase.Client>(), "Reading family");
        var me = auth.CurrentUserId!.Value;
        // A bare draft book is enough for the saver to attach readings to.
        var book = await host.Services.GetRequiredService<IBookRepository>().CreateDraftAsync(new NewBookDraft(auth.Uid!.Value, me, "The Cat"));
        var badges = host.Services.GetRequiredService<IBadgeRepository>();
        var saver = new OralReadAloudSaver(host.Services.GetRequiredService<ISessionRepository>(), badges);

        // A page read first earns nothing; reading the whole book through, all right, does.
        await saver.SaveReadAloudAsync("The cat sat.", "The cat sat.", "en", me, book, null, null, DateTimeOffset.Now, CancellationToken.None);
        Assert.Empty(await badges.GetForUserAsync(me));
        // The same book read through with every word right and capture kind "whole-book" earns
        // three badges.
        await saver.SaveReadAloudAsync("The cat sat. The end.", "The cat sat. The end.", "en", me, book, null, null, DateTimeOffset.Now,
            CancellationToken.None, captureKind: "whole-book");

        var earned = (await badges.GetForUserAsync(me)).Select(b => b.BadgeType).Order();
        // Both sides are sorted because the order the badges come back in is not fixed.
        Assert.Equal(new[] { BadgeCatalog.FirstBook, BadgeCatalog.HighFlyer, BadgeCatalog.PerfectScore }.Order(), earned);
    }

    [Fact]
    public void AChineseLineGetsItsPinyinAndGlossesFromTheShippedDictionary()
    {
        using var host = AppServices.Build();
        var pinyin = host.Services.GetRequiredService<IPinyinService>();

        // Each glossed word is followed by its pinyin in parentheses, while the full stop is left
        // bare; the out count is the 3 words glossed.
        var line = PhoneticGlosser.WithAid("我们学习读书。", "zh", pinyin, new PhoneticGlossAtlas(pinyin), null, out var glossed);

        Assert.Equal("我们(wǒ men)学习(xué xí)读书(dú shū)。", line);
        Assert.Equal(3, glossed);
        Assert.True(host.Services.GetRequiredService<ICedictService>().TryGetGloss("学习", out var gloss));
        Assert.Contains("to learn", gloss);
    }

    /// <summary>A voice that keeps each text it is handed and when, and is done with it at once.</summary>
    private sealed class HeardVoice : IReadAloudSpeaker
    {
        /// <summary>
        /// Started at construction, so each recorded time is measured from when the voice was made.
        /// </summary>
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        public List<(string Text, TimeSpan At)> Heard { get; } = [];
        public bool HasSpeech => true;
        public bool CanSpeakOnline => false;
        public SpeechStatus Status => SpeechStatus.Idle;
        public double PositionSeconds => 0;
        public double TotalSeconds => 0;
        public Task SpeakAsync(string text, string? resolvedVoiceId, double rate, CancellationToken ct)
        {
            // Returns at once, so the time between two recorded calls is the view model's own gap.
            Heard.Add((text, _clock.Elapsed));
            return Task.CompletedTask;
        }
        public void Stop() { }
        public void Pause() { }
        public void Resume() { }
    }

    [Theory]
    [InlineData(0, -1, new[] { "The cat sat, then ran.", " The dog sat." })]
    [InlineData(1, -1, new[] { "The cat sat,", " then ran.", " The dog sat." })]
    [InlineData(0, 6, new[] { " The dog sat." })]
    public async Task AnEchoReadSpeaksThePagePartByPartWithTheGapAfterEach(int echoBy, int missedWord, string[] parts)
    {
        using var host = AppServices.Build();
        TestAccounts.ActAsUiThread();
        var voice = new HeardVoice();
        var reading = ActivatorUtilities.CreateInstance<ReadingViewModel>(host.Services, (IReadAloudSpeaker)voice);
        reading.CurrentPage = new Page { PageNumber = 1, ReferenceText = "The cat sat, then ran. The dog sat." };
        // Echo mode is switched on before the unit and the 0.5-second gap are set.
        reading.SetEchoReadModeCommand.Execute(null);
        (reading.EchoUnitIndex, reading.EchoGapSeconds) = (echoBy, 0.5);
        // The take on screen missed "dog": the stretch to echo.
        if (missedWord >= 0) reading.Alignments.Add(new CharAlignment(AlignmentType.Missed, "dog", null, missedWord));

        reading.PlayPauseCommand.Execute(null);
        while (reading.CanStopReading) await Task.Delay(20);

        Assert.Equal(parts, voice.Heard.Select(h => h.Text));
        // The timer may wake a millisecond early.
        Assert.All(voice.Heard.Zip(voice.Heard.Skip(1)), p => Assert.InRange((p.Second.At - p.First.At).TotalSeconds, 0.49, 2));
    }
}
