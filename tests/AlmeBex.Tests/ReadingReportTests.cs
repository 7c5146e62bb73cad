/*
 * Builds the reading report's view model from the app's container over the local cloud database.
 * Each test imports a two-page PDF and saves one read-aloud take of page 1. It then checks the
 * recording PDF, the cards per timed segment, reanalysis against the page or the whole book, and
 * undo. Reanalysis uses a stub recogniser that returns fixed text, so its results are known in
 * advance.
 */
using AlmeBex.Core.Audio;
using AlmeBex.Core.Audio.Pitch;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Oral;
using AlmeBex.Core.Models;
using AlmeBex.Core.Services;
using AlmeBex.Services;
using AlmeBex.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using UglyToad.PdfPig;
using Xunit;

namespace AlmeBex.Tests;

/// <summary>The reading report over the app's container and the local cloud database.</summary>
public class ReadingReportTests
{
    /// <summary>
    /// Each page has 7 words, so page 1 alone gives 7 expected words and the whole book gives 14.
    /// </summary>
    private static readonly string[] PageTexts = ["The little cat sat on the mat.", "Then the dog ran into the garden."];

    /// <summary>The speech recogniser: hears what it is told to.</summary>
    private sealed class Hears(string text) : IAsrService
    {
        public bool IsAvailable => true;
        public string RouteLabel => "test";
        public bool HonoursAiConsent => false;
        public bool MayFailOffline => false;
        public bool IsProcessingAvailable => true;
        public bool IsListeningAvailable => false;
        public bool SupportsLiveRecognition => false;
        public int Rate => 16000;
        /// <summary>
        /// Ignores the audio and returns the text given at construction.
        /// </summary>
        public Task<TranscriptResult> TranscribeAsync(string audioPath, string? language = null, CancellationToken ct = default) =>
            Task.FromResult(new TranscriptResult(text));
        /// <summary>
        /// Live recognition is not available from this recogniser.
        /// </summary>
        public Task<ILiveAsrSession> StartLiveSessionAsync(LiveAsrOptions options, CancellationToken ct = default) => throw new NotSupportedException();
        public IReadOnlyList<WhisperModel> ListReadyModels() => [];
        public void PrepareClientFeatures() { }
        public Task InitAsync(WhisperModel model) => Task.CompletedTask;
    }

    /// <summary>
    /// A parent signs up in the app's container, imports a two-page text PDF through the library's
    /// import and reads page 1 as the reading page saves a take ("the little cat sat on a mat", heard in two timed segments).
    /// The report's view model is built by the container, its reanalysis hearing <paramref name="heard"/>.
    /// </summary>
    private static async Task<(IHost Host, ReadingReportViewModel Report, ISessionRepository Sessions, Guid SessionId)> ReadPageOneAsync(string heard = "")
    {
        // The host is not disposed here; it is returned so each test can dispose it with a using.
        var host = AppServices.Build();
        var services = host.Services;
        var auth = services.GetRequiredService<IAuthService>();
        await TestAccounts.ConfirmAsync(auth, services.GetRequiredService<Supabase.Client>(), "Report family");

        var pdf = TestAccounts.TextPdf(PageTexts);
        var book = await services.GetRequiredService<IBookImportService>()
            .ImportAsync(pdf, new BookImportOptions { Title = "The Cat", LanguageCode = "en" });

        var sessions = services.GetRequiredService<ISessionRepository>();
        var wav = new MemoryStream();
        // One second of silence, 16000 zero samples at 16000 Hz, stands as the recording attached
        // to the take.
        WavWriter.Write(new PcmAudio { SampleRate = 16000, Samples = new float[16000] }, wav);
        var me = auth.CurrentUserId!.Value;
        // The heard text reads "a" where the page has "the", so 6 of 7 words are right: 6/7 ≈
        // 85.7%, shown as 86% in the PDF along with "the→a". The attach callback rewinds the
        // stream first so the upload reads it from the start. The two segments start at 0 s and
        // 1.5 s.
        var take = await new OralReadAloudSaver(sessions).SaveReadAloudAsync(PageTexts[0], "the little cat sat on a mat", "en", me,
            book.BookId, "test", "1", DateTimeOffset.Now, CancellationToken.None,
            async (id, ct) => { wav.Position = 0; await sessions.AttachRecordingAsync(id, wav, "audio/wav", ct); },
            segments: [new("the little cat sat", TimeSpan.Zero, TimeSpan.FromSeconds(1.5)), new("on a mat", TimeSpan.FromSeconds(1.5), TimeSpan.FromSeconds(3))]);

        // Built by hand so reanalysis goes through the stub recogniser, while every other
        // dependency comes from the container.
        var reanalysis = new SessionReanalysisCoordinator(sessions,
            new ReadingReanalysisService(new Hears(heard), sessions, NullLogger<ReadingReanalysisService>.Instance),
            services.GetRequiredService<IAudioService>(), services.GetRequiredService<IBlobStorageService>(),
            services.GetRequiredService<IPageRepository>(), services.GetRequiredService<IWordListTestRepository>(),
            NullLogger<SessionReanalysisCoordinator>.Instance);
        TestAccounts.ActAsUiThread();
        // The coordinator is passed in explicitly, and the view model's other dependencies are
        // resolved from the container.
        var report = ActivatorUtilities.CreateInstance<ReadingReportViewModel>(services, (ISessionReanalysisCoordinator)reanalysis);
        await report.LoadAsync(new BookReportRequest(me, book.BookId, "Mia", "The Cat", take.SessionId));
        return (host, report, sessions, take.SessionId);
    }

    [Fact]
    public async Task ReadingPdfNamesTheBookDateScoreAndTheWordsAsRead()
    {
        var (host, report, _, _) = await ReadPageOneAsync();
        using var _ = host;
        var row = Assert.Single(report.Readings);

        using var pdf = PdfDocument.Open(await report.RenderRecordingPdfAsync(row));

        var text = string.Join(" ", pdf.GetPages().Select(p => p.Text));
        Assert.Contains("The Cat", text);
        // The PDF must show the take's local start date in this day, short month, year format.
        Assert.Contains(row.StartedAt.LocalDateTime.ToString("d MMM yyyy"), text);
        Assert.Contains("Score: 86%", text);
        Assert.Contains("the→a", text);
    }

    [Fact]
    public async Task FreshTakeHasACardForEachTimedSegment()
    {
        var (host, report, _, _) = await ReadPageOneAsync();
        using var _ = host;

        // One card per timed segment, starting at each segment's start time in seconds.
        Assert.Equal([0, 1.5], Assert.Single(report.Readings).CellGroups.Select(g => g.ClipStart));
    }

    [Fact]
    public async Task OnePageTakeIsReanalysedAgainstItsOwnPage()
    {
        var (host, report, sessions, sessionId) = await ReadPageOneAsync(heard: "the little cat sat on the mat");
        using var _ = host;

        // Reanalysis of a one-page take compares the new hearing with page 1 only. The exact
        // hearing gives 7 expected words at 100%, with a "span" scope.
        await report.ReanalyzeRecordingAsync(Assert.Single(report.Readings));

        var analysis = (await sessions.GetAnalysisAsync(sessionId))!;
        Assert.Equal((7, 100d, "span"), (analysis.WordsExpected, analysis.OverallScorePct, analysis.ReferenceScope));
    }

    [Fact]
    public async Task UndoPutsBackTheAnalysisTheReanalysisReplaced()
    {
        var (host, report, sessions, sessionId) = await ReadPageOneAsync(heard: "the little cat sat on the mat");
        using var _ = host;
        // The score before reanalysis, 86% for this take, is kept to compare after undo.
        var before = (await sessions.GetAnalysisAsync(sessionId))!.OverallScorePct;

        // A whole-recording reanalysis compares against both pages, so 14 words are expected.
        await report.ReanalyzeWholeRecordingAsync(Assert.Single(report.Readings));
        Assert.Equal(14, (await sessions.GetAnalysisAsync(sessionId))!.WordsExpected);
        // Undo must restore the page-only analysis exactly and leave nothing more to undo.
        await report.UndoReanalysisAsync(Assert.Single(report.Readings));

        var analysis = (await sessions.GetAnalysisAsync(sessionId))!;
        Assert.Equal((7, before, "span"), (analysis.WordsExpected, analysis.OverallScorePct, analysis.ReferenceScope));
        Assert.False(Assert.Single(report.Readings).CanUndoReanalysis);
    }
}
