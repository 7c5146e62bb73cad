using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Connectivity;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Localization;
using AlmeBex.Core.Navigation;
using AlmeBex.Core.Spelling;
using AlmeBex.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace AlmeBex.Tests;

/// <summary>Spelling lists, their reports and school test results; needs the local cloud database that .ci/db starts.</summary>
public class SpellingTests
{
    /// <summary>A parent signs up, confirms the mailed code and makes a family.</summary>
    private static async Task<(Supabase.Client Client, SupabaseAuthService Auth, RealtimeConnectionGate Gate)> SignUpAsync()
    {
        var (client, auth, connectivity, _) = await TestAccounts.SignUpAsync("Spelling family");
        return (client, auth, new RealtimeConnectionGate(client, connectivity, NullLogger<RealtimeConnectionGate>.Instance));
    }

    [Fact]
    public async Task SchoolTestResultIsSavedAndReadBackUnderItsReader()
    {
        var (client, auth, gate) = await SignUpAsync();
        using var _ = gate;
        ISchoolSpellingResultRepository results = new SupabaseSchoolSpellingResultRepository(client, new SupabaseBlobStorage(client, NullLogger<SupabaseBlobStorage>.Instance),
            auth, NullLogger<SupabaseSchoolSpellingResultRepository>.Instance);
        var (reader, bookId) = (auth.CurrentUserId!.Value, Guid.NewGuid());

        await results.SaveAsync(new SchoolSpellingResult
        {
            Id = Guid.NewGuid(), ReaderId = reader, BookId = bookId, SectionIndex = 2, TestDate = new DateOnly(2026, 12, 11),
            MarksAwarded = 8, MarksTotal = 10, RecordedBy = reader,
        });

        var read = await results.GetAsync(reader, bookId, 2);
        Assert.NotNull(read);
        Assert.Equal((reader, auth.Uid!.Value, 8m, (Guid?)reader), (read.ReaderId, read.FamilyId, read.MarksAwarded, read.RecordedBy));
        Assert.Single(await results.GetForReaderAsync(reader));
    }

    [Fact]
    public async Task SkippedWordIsStoredAndLeftOutOfTheNextRound()
    {
        var (client, auth, gate) = await SignUpAsync();
        using var _ = gate;
        var blobs = new SupabaseBlobStorage(client, NullLogger<SupabaseBlobStorage>.Instance);
        var books = new SupabaseBookRepository(client, auth, blobs, gate, NullLogger<SupabaseBookRepository>.Instance);
        var pages = new SupabasePageRepository(client, auth, gate, NullLogger<SupabasePageRepository>.Instance);
        var bookId = await books.CreateDraftAsync(new NewBookDraft(auth.Uid!.Value, auth.CurrentUserId!.Value, "Week 1", ContentType: BookContentType.SpellingList));
        await pages.CreateAsync(bookId, 1, "cat\ndog\nbird", null);
        var skipped = new SupabaseSkippedWordRepository(client, NullLogger<SupabaseSkippedWordRepository>.Instance);
        SpellingHubViewModel NewHub() => new(books, pages,
            new SupabaseSpellingSessionRepository(client, auth, blobs, NullLogger<SupabaseSpellingSessionRepository>.Instance),
            new SupabaseUserRepository(client, auth, gate, NullLogger<SupabaseUserRepository>.Instance), auth, new ViewSelectionMemory(),
            NullLogger<SpellingHubViewModel>.Instance, skipped: skipped);

        var hub = NewHub();
        await hub.StartSessionAsync();
        await WaitForAsync(() => hub.Words.Count == 3);
        await hub.Words.Single(w => w.WordText == "dog").SkipCommand.ExecuteAsync(null);

        var next = NewHub();
        await next.StartSessionAsync();
        await WaitForAsync(() => next.Words.Count > 0);
        Assert.Equal(["cat", "bird"], next.Words.Select(w => w.WordText));
        Assert.Equal("dog", Assert.Single(next.SkippedWords).WordText);
    }

    [Fact]
    public async Task SpellingReportHeadlineTakesTheRetiredSheetReviewReassessAndCappedBranches()
    {
        var (client, auth, gate) = await SignUpAsync();
        using var _ = gate;
        var blobs = new SupabaseBlobStorage(client, NullLogger<SupabaseBlobStorage>.Instance);
        var sessions = new SupabaseSpellingSessionRepository(client, auth, blobs, NullLogger<SupabaseSpellingSessionRepository>.Instance);
        var pages = new SupabasePageRepository(client, auth, gate, NullLogger<SupabasePageRepository>.Instance);
        var bookId = Guid.NewGuid();
        async Task<Guid> SessionAsync(bool needsReview)
        {
            var session = await sessions.StartSessionAsync(bookId, 0, SpellingMode.Test);
            await sessions.AddSubmissionAsync(new SpellingSubmission
            {
                SessionId = session.Id, WordText = "cat", Kind = SpellingSubmissionKind.Handwriting,
                IsCorrect = needsReview ? null : true, CorrectnessMark = needsReview ? null : 100, NeedsParentReview = needsReview,
                CreatedAt = DateTimeOffset.UtcNow,
            });
            return session.Id;
        }
        async Task<string> HeadlineAsync(Guid sessionId, bool retired = false, bool sheetReview = false, bool reassessable = false, bool capped = false)
        {
            var report = new SpellingSessionReportViewModel(sessions, pages, NullLogger<SpellingSessionReportViewModel>.Instance, blobs: blobs);
            await report.LoadAsync(new SpellingSessionReportRequest(sessionId, bookId, 0, SpellingMode.Test, "Reader", "Week 1", null, "en",
                null, null, 1, 0, IsRetired: retired, IsSheetReview: sheetReview, IsReassessable: reassessable, IsReassessCapped: capped));
            Assert.Null(report.ErrorMessage);
            return report.HeadlineText;
        }
        var flow = SpellingFlowText.English;
        var (review, marked) = (await SessionAsync(needsReview: true), await SessionAsync(needsReview: false));

        Assert.Equal(flow.RetiredReadonlyNotice, await HeadlineAsync(review, retired: true, sheetReview: true));
        Assert.Equal(flow.ReportYourMeaningPrompt, await HeadlineAsync(review, sheetReview: true, reassessable: true));
        Assert.Equal(flow.ReportYourMeaningReassessPrompt, await HeadlineAsync(review, reassessable: true));
        Assert.Equal(flow.ReportNeedsReview, await HeadlineAsync(review, capped: true));
        Assert.Equal(flow.ReassessCappedHeadline, await HeadlineAsync(marked, capped: true));
        Assert.Equal(SpellingMarkFormat.HeadlineComment([new(true, 100, null)]), await HeadlineAsync(marked));
    }

    [Fact]
    public async Task RecallRunIsSavedToGameResultsOnce()
    {
        using var host = AppServices.Build();
        var services = host.Services;
        var auth = services.GetRequiredService<IAuthService>();
        await TestAccounts.ConfirmAsync(auth, services.GetRequiredService<Supabase.Client>(), "Recall family");
        var bookId = await services.GetRequiredService<IBookRepository>().CreateDraftAsync(new NewBookDraft(
            (await auth.GetFamilyIdAsync())!.Value, auth.CurrentUserId!.Value, "Animals", ContentType: BookContentType.List));
        await services.GetRequiredService<IPageRepository>().CreateAsync(bookId, 1, "猫\n  māo\n  cat\n狗\n  gǒu\n  dog", null);

        TestAccounts.ActAsUiThread();
        var player = services.GetRequiredService<WordListPlayViewModel>();
        await player.LoadAsync(bookId);
        await WaitForAsync(() => player.CardCount == 2);

        // As the page drives a run: the game's start screen, start, then each round answered and passed.
        player.ShowRecallCommand.Execute(null);
        player.StartRecallCommand.Execute(null);
        while (player.RecallCanAnswer)
        {
            player.ChooseRecallOptionCommand.Execute(player.RecallOptions[0]);
            player.NextRecallQuestionCommand.Execute(null);
        }
        var results = services.GetRequiredService<IGameResultRepository>();
        await WaitForAsync(() => results.QueryAsync(auth.CurrentUserId, bookId).Result.Count > 0);
        await Task.Delay(500);
        Assert.Single(await results.QueryAsync(auth.CurrentUserId, bookId));
    }

    private static async Task WaitForAsync(Func<bool> done)
    {
        for (var i = 0; i < 100 && !done(); i++)
            await Task.Delay(50);
    }
}
