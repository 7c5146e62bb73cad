/*
 * Runs end-to-end tests of spelling lists, their session reports and comments, school test
 * results, and the word-list games, against the local database and edge-function server. Some
 * tests build repositories by hand on the client from SignUpAsync, with a realtime gate that each
 * test disposes. Others use AppAsync to build the whole app container with environment settings,
 * so that a recording or a picked file can stand in for a device. ListAsync, Printed and
 * WaitForAsync supply a word list, an image of printed words, and polling for work that a view
 * model finishes in the background.
 */
using System.Diagnostics;
using AlmeBex.Core.CloudBackend.Ai;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Connectivity;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Localization;
using AlmeBex.Core.Navigation;
using AlmeBex.Core.Spelling;
using AlmeBex.Core.ViewModels.Navigation;
using AlmeBex.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using SkiaSharp;
using Xunit;

namespace AlmeBex.Tests;

/// <summary>Spelling lists, their reports and school test results; needs the local cloud database that .ci/db starts.</summary>
[Collection(nameof(EdgeServer))]
public class SpellingTests
{
    /// <summary>A parent signs up, confirms the mailed code and makes a family.</summary>
    private static async Task<(Supabase.Client Client, SupabaseAuthService Auth, RealtimeConnectionGate Gate)> SignUpAsync()
    {
        var (client, auth, connectivity, _) = await TestAccounts.SignUpAsync("Spelling family");
        // The gate shares the account's client and connectivity and is handed back so the test can
        // dispose it with a using declaration.
        return (client, auth, new RealtimeConnectionGate(client, connectivity, NullLogger<RealtimeConnectionGate>.Instance));
    }

    [Fact]
    public async Task SchoolTestResultIsSavedAndReadBackUnderItsReader()
    {
        var (client, auth, gate) = await SignUpAsync();
        using var _ = gate;
        ISchoolSpellingResultRepository results = new SupabaseSchoolSpellingResultRepository(client, new SupabaseBlobStorage(client, NullLogger<SupabaseBlobStorage>.Instance),
            auth, NullLogger<SupabaseSchoolSpellingResultRepository>.Instance);
        // The book id is random and no book row is made, so the result is stored and looked up by
        // id alone.
        var (reader, bookId) = (auth.CurrentUserId!.Value, Guid.NewGuid());

        await results.SaveAsync(new SchoolSpellingResult
        {
            Id = Guid.NewGuid(), ReaderId = reader, BookId = bookId, SectionIndex = 2, TestDate = new DateOnly(2026, 12, 11),
            MarksAwarded = 8, MarksTotal = 10, RecordedBy = reader, PhotoBlobPath = $"{reader}/a.jpg",
        });

        // The lookup is by reader, book and section index; the 2 must match the SectionIndex saved
        // above.
        var read = await results.GetAsync(reader, bookId, 2);
        Assert.NotNull(read);
        // FamilyId was never set on the saved result, so the test expects the repository to fill
        // it in with the account's family.
        Assert.Equal((reader, auth.Uid!.Value, 8m, (Guid?)reader), (read.ReaderId, read.FamilyId, read.MarksAwarded, read.RecordedBy));
        // The single PhotoBlobPath must come back as a one-element Photos list.
        Assert.Equal([$"{reader}/a.jpg"], read.Photos);
        Assert.Single(await results.GetForReaderAsync(reader));
    }

    [Fact]
    public void ASaidWordWhoseScoringTimesOutLeavesTheNextWordScored()
    {
        var faults = new List<Exception>();
        // Faulted items are handed to the callback, which here collects them so their number can
        // be checked.
        var chain = new AlmeBex.Core.Services.SequentialScoreChain(onItemFaulted: faults.Add);
        var scored = 0;
        // The token is already cancelled, so this item fails the way a scoring call that timed out
        // does.
        void TimesOut(AlmeBex.Core.Services.ScoreChainItem _) => throw new OperationCanceledException(new CancellationToken(true));
        chain.Enqueue(TimesOut);
        chain.Enqueue(_ => { scored++; });
        // Both items have finished by the time Enqueue returns: the first was reported once as a
        // fault and the second still ran.
        Assert.Equal((1, 1), (scored, faults.Count));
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
        // Words are separated by newlines, giving three words for the hub.
        await pages.CreateAsync(bookId, 1, "cat\ndog\nbird", null);
        var skipped = new SupabaseSkippedWordRepository(client, NullLogger<SupabaseSkippedWordRepository>.Instance);
        // Each hub is built fresh with the same repositories, so anything the second hub knows
        // about the skip must come from storage.
        SpellingHubViewModel NewHub() => new(books, pages,
            new SupabaseSpellingSessionRepository(client, auth, blobs, NullLogger<SupabaseSpellingSessionRepository>.Instance),
            new SupabaseUserRepository(client, auth, gate, NullLogger<SupabaseUserRepository>.Instance), auth, new ViewSelectionMemory(),
            NullLogger<SpellingHubViewModel>.Instance, skipped: skipped);

        var hub = NewHub();
        await hub.StartSessionAsync();
        await WaitForAsync(() => hub.Words.Count == 3);
        // Skipping "dog" stores it through the skipped-word repository.
        await hub.Words.Single(w => w.WordText == "dog").SkipCommand.ExecuteAsync(null);

        var next = NewHub();
        await next.StartSessionAsync();
        await WaitForAsync(() => next.Words.Count > 0);
        // Only the words that were not skipped stay, in list order.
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
        // The sessions hang off a random book id, and the report only reads them back.
        var bookId = Guid.NewGuid();
        async Task<Guid> SessionAsync(bool needsReview)
        {
            var session = await sessions.StartSessionAsync(bookId, 0, SpellingMode.Test);
            // A review submission has no correctness and no mark and is flagged for the parent,
            // while a marked one is correct with a mark of 100.
            await sessions.AddSubmissionAsync(new SpellingSubmission
            {
                SessionId = session.Id, WordText = "cat", Kind = SpellingSubmissionKind.Handwriting,
                IsCorrect = needsReview ? null : true, CorrectnessMark = needsReview ? null : 100, NeedsParentReview = needsReview,
                CreatedAt = DateTimeOffset.UtcNow,
            });
            return session.Id;
        }
        // Each call loads a new report with just the given flags set, so each headline branch is
        // reached on its own.
        async Task<string> HeadlineAsync(Guid sessionId, bool retired = false, bool sheetReview = false, bool reassessable = false, bool capped = false)
        {
            var report = new SpellingSessionReportViewModel(sessions, pages, NullLogger<SpellingSessionReportViewModel>.Instance, blobs: blobs);
            await report.LoadAsync(new SpellingSessionReportRequest(sessionId, bookId, 0, SpellingMode.Test, "Reader", "Week 1", null, "en",
                null, null, 1, 0, IsRetired: retired, IsSheetReview: sheetReview, IsReassessable: reassessable, IsReassessCapped: capped));
            // A failed load would show an error instead of a headline, so this check comes before
            // the headline is read.
            Assert.Null(report.ErrorMessage);
            return report.HeadlineText;
        }
        var flow = SpellingFlowText.English;
        var (review, marked) = (await SessionAsync(needsReview: true), await SessionAsync(needsReview: false));

        // When retired and sheet review are both set, the retired notice is expected to be the one
        // shown.
        Assert.Equal(flow.RetiredReadonlyNotice, await HeadlineAsync(review, retired: true, sheetReview: true));
        // Sheet review together with reassessable gives the meaning prompt, not the reassess
        // prompt of the next case.
        Assert.Equal(flow.ReportYourMeaningPrompt, await HeadlineAsync(review, sheetReview: true, reassessable: true));
        Assert.Equal(flow.ReportYourMeaningReassessPrompt, await HeadlineAsync(review, reassessable: true));
        // While a word still needs review, being capped does not bring up the capped headline.
        Assert.Equal(flow.ReportNeedsReview, await HeadlineAsync(review, capped: true));
        Assert.Equal(flow.ReassessCappedHeadline, await HeadlineAsync(marked, capped: true));
        // With no flags, the headline is the formatted comment for one correct word with a mark of
        // 100, the same as the submission stored above.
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
        // Each head line is followed by two indented lines, so the six lines make two cards, as
        // the wait below expects.
        await services.GetRequiredService<IPageRepository>().CreateAsync(bookId, 1, "猫\n  māo\n  cat\n狗\n  gǒu\n  dog", null);

        // Must come before the player is resolved, because view models take the dispatcher when
        // they are built.
        TestAccounts.ActAsUiThread();
        var player = services.GetRequiredService<WordListPlayViewModel>();
        await player.LoadAsync(bookId);
        await WaitForAsync(() => player.CardCount == 2);

        // As the page drives a run: the game's start screen, start, then each round answered and passed.
        player.ShowRecallCommand.Execute(null);
        player.StartRecallCommand.Execute(null);
        // Each round takes the first option and moves on; the loop ends once no round is left to
        // answer.
        while (player.RecallCanAnswer)
        {
            player.ChooseRecallOptionCommand.Execute(player.RecallOptions[0]);
            player.NextRecallQuestionCommand.Execute(null);
        }
        var results = services.GetRequiredService<IGameResultRepository>();
        // Saving happens in the background; the query is blocked on inside the poll.
        await WaitForAsync(() => results.QueryAsync(auth.CurrentUserId, bookId).Result.Count > 0);
        // The extra half second gives a second save time to appear, so the single-result check
        // also catches a duplicate.
        await Task.Delay(500);
        Assert.Single(await results.QueryAsync(auth.CurrentUserId, bookId));
    }

    [Fact]
    public async Task CardGameCompletesAfterItsLastCardAndSavesItsResult()
    {
        var microphone = Path.Combine(Directory.CreateTempSubdirectory("almebex-mic-").FullName, "mic.wav");
        await Process.Start("espeak-ng", ["-w", microphone, "cat"])!.WaitForExitAsync();
        // The settings key points the app's microphone at the file, so saying a card reads the
        // recorded "cat".
        var (host, auth) = await AppAsync("Card game family", ("AlmeBex__Devices__MicrophoneWav", microphone));
        using var _ = host;
        var bookId = await ListAsync(host, auth, BookContentType.List, "cat\ndog");

        TestAccounts.ActAsUiThread();
        var player = host.Services.GetRequiredService<WordListPlayViewModel>();
        await player.LoadAsync(bookId);
        await WaitForAsync(() => player.CardCount == 2);
        // One second per card keeps the timed game short.
        player.SecondsPerCard = 1;
        player.StartGameCommand.Execute(null);
        for (var card = 0; card < 2; card++)
            await player.CardSlotClickCommand.ExecuteAsync(player.GameSlots.First(s => s.Card is not null));

        Assert.Equal(CardGameState.Complete, player.GameState);
        var saved = Assert.Single(await host.Services.GetRequiredService<IGameResultRepository>().QueryAsync(auth.CurrentUserId, bookId));
        // Both cards of the list must be counted in the saved result.
        Assert.Equal(2, saved.CardsPlayed);
        Assert.NotEmpty(player.LeaderboardRows);
    }

    [Fact]
    public async Task ReCheckedWordThatIsNowRightNeedsNoReview()
    {
        var sheet = Path.Combine(Directory.CreateTempSubdirectory("almebex-sheet-").FullName, "sheet.png");
        await File.WriteAllBytesAsync(sheet, Printed("cat"));
        // The PickFiles setting makes the app's file picker return the sheet image instead of
        // asking the user.
        var (host, _) = await AppAsync("Re-check family", ("AlmeBex__Devices__PickFiles__0", sheet));
        using var __ = host;
        var sessions = host.Services.GetRequiredService<ISpellingSessionRepository>();
        var bookId = Guid.NewGuid();
        var session = await sessions.StartSessionAsync(bookId, 0, SpellingMode.Test);
        // The stored word starts out flagged for review with a not-found note, as a first check of
        // a sheet that lacks it would leave it.
        await sessions.AddSubmissionAsync(new SpellingSubmission
        {
            SessionId = session.Id, WordText = "cat", Kind = SpellingSubmissionKind.Handwriting, NeedsParentReview = true,
            Feedback = "\"cat\" was not found on the page.", CreatedAt = DateTimeOffset.UtcNow,
        });

        var report = host.Services.GetRequiredService<SpellingSessionReportViewModel>();
        await report.LoadAsync(new SpellingSessionReportRequest(session.Id, bookId, 0, SpellingMode.Test, "Reader", "Week 1", null, "en",
            null, null, 1, 0));
        // The corrected sheet, picked from the files on a computer with no camera.
        Assert.True(report.CanAddSheetPhoto);
        // Adding the photo takes the picked file; reanalysing then reads the word from it.
        await report.AddSheetPhotoCommand.ExecuteAsync(null);
        await report.ReanalyseCommand.ExecuteAsync(null);

        var word = Assert.Single(await sessions.GetSubmissionsAsync(session.Id));
        // The word is now right with no review, transcribed as "cat", and its old note is cleared
        // to an empty string.
        Assert.Equal((true, false, "cat", ""), (word.IsCorrect, word.NeedsParentReview, word.Transcription, word.Feedback));
        Assert.Equal("Right", Assert.Single(report.WordCards).StatusText);
        Assert.NotEqual(SpellingFlowText.English.ReportNeedsReview, report.HeadlineText);
    }

    [Fact]
    public async Task ACommentEditedOnTheReportIsStoredOnceWithItsNewText()
    {
        var (host, auth) = await AppAsync("Comment family");
        using var _ = host;
        var session = await host.Services.GetRequiredService<ISpellingSessionRepository>().StartSessionAsync(Guid.NewGuid(), 0, SpellingMode.Test);
        var report = host.Services.GetRequiredService<SpellingSessionReportViewModel>();
        // The request has no book and names the reader, which is what the comments panel attaches
        // to.
        await report.LoadAsync(new SpellingSessionReportRequest(session.Id, null, 0, SpellingMode.Test, "Reader", "Week 1", null, "en",
            null, null, 0, 0, ReaderId: auth.CurrentUserId));
        var comments = report.Comments!;
        comments.NewBody = "Neat letters";
        await comments.SubmitCommand.ExecuteAsync(null);
        // Posting adds the row in the background, so the edit below waits for it.
        await WaitForAsync(() => comments.Rows.Count == 1);

        // Editing the row makes the next submit replace its text instead of adding a new comment.
        comments.BeginEdit(comments.Rows[0]);
        comments.NewBody = "Very neat letters";
        await comments.SubmitCommand.ExecuteAsync(null);
        // The button pressed once more after the save.
        await comments.SubmitCommand.ExecuteAsync(null);

        var stored = await host.Services.GetRequiredService<IReaderCommentRepository>().ListForReaderAsync(auth.CurrentUserId!.Value);
        // Only the edited text is stored: the edit replaced the first comment and the repeated
        // press added nothing.
        Assert.Equal(["Very neat letters"], stored.Select(c => c.Body));
    }

    [Fact]
    public async Task SchoolTestWordsLandOnTheirOwnRowsWithItsNotesAndPhotoUnderTheReader()
    {
        var photo = Path.Combine(Directory.CreateTempSubdirectory("almebex-school-").FullName, "test.png");
        // The photo shows only "dog", so that is the one word the reading below can mark right.
        await File.WriteAllBytesAsync(photo, Printed("dog"));
        var (host, auth) = await AppAsync("School test family", ("AlmeBex__Devices__PickFiles__0", photo));
        using var _ = host;
        // Three words on one page make the single section selected below.
        var bookId = await ListAsync(host, auth, BookContentType.SpellingList, "cat\ndog\nbird");

        TestAccounts.ActAsUiThread();
        var report = host.Services.GetRequiredService<SpellingPortfolioViewModel>();
        await report.InitializeAsync();
        report.SelectedSet = report.Sets.Single();
        await WaitForAsync(() => report.Sections.Count == 1);
        report.SelectedSection = report.Sections[0];
        // The school test part appears only after the section has loaded.
        await WaitForAsync(() => report.ShowSchoolTest);
        // The "file" argument reads the photo from the picked file instead of a camera.
        await report.ReadSchoolPhotoCommand.ExecuteAsync("file");
        await report.SaveSchoolResultCommand.ExecuteAsync(null);

        var results = host.Services.GetRequiredService<ISchoolSpellingResultRepository>();
        // The result is filed under the signed-in reader, the list, and section 0.
        var saved = (await results.GetAsync(auth.CurrentUserId!.Value, bookId, 0))!;
        Assert.Equal([("cat", false), ("dog", true), ("bird", false)],
            (await results.GetWordsAsync(saved.Id)).OrderBy(w => w.Ordinal).Select(w => (w.WordText, w.IsCorrect == true)));
        Assert.Equal(report.SchoolTestNotes, saved.Notes);
        // The photo path starts with the auth user id, which can differ from CurrentUserId used
        // above.
        Assert.StartsWith($"{auth.CurrentAuthUserId}/", Assert.Single(saved.PhotoBlobPaths));
    }

    [Fact]
    public async Task MyWordListOpensTheSpellingHubOnTheListBeingPractised()
    {
        var (host, auth) = await AppAsync("My word list family");
        using var _ = host;
        var lists = new[] { await ListAsync(host, auth, BookContentType.SpellingList, "cat"), await ListAsync(host, auth, BookContentType.SpellingList, "dog") };
        var routes = new List<string>();
        var recipient = new object();
        // The default messenger is process-wide, so the registration is removed after the loop;
        // the local recipient keeps the weak registration alive until then.
        WeakReferenceMessenger.Default.Register<object, PageNavigationRequestedMessage>(recipient, (_, m) => routes.Add(m.Request.Route));

        TestAccounts.ActAsUiThread();
        foreach (var bookId in lists)
        {
            var play = host.Services.GetRequiredService<SpellingPlayViewModel>();
            await play.InitializeAsync(new SpellingPlayRequest(SpellingMode.Write, bookId, 0, "en"));
            // The command is expected to send a navigation request to the spelling hub route.
            play.ShowMyWordListCommand.Execute(null);
            var hub = host.Services.GetRequiredService<SpellingHubViewModel>();
            await hub.StartSessionAsync();
            // The hub must open on the list that was being played, not just the first list in the
            // family.
            Assert.Equal(bookId, hub.SelectedBook?.Id);
            await WaitForAsync(() => hub.Words.Count == 1);
        }
        WeakReferenceMessenger.Default.UnregisterAll(recipient);
        // Each of the two lists sent one request to the hub route.
        Assert.Equal(2, routes.Count(r => r == "SpellingHub"));
    }

    [Fact]
    public async Task TheWordButtonsFollowTheDictationAsItPlaysAndPauses()
    {
        var (host, auth) = await AppAsync("Dictation family");
        using var _ = host;
        var bookId = await ListAsync(host, auth, BookContentType.SpellingList, "cat dog");
        TestAccounts.ActAsUiThread();
        var play = host.Services.GetRequiredService<SpellingPlayViewModel>();
        await play.InitializeAsync(new SpellingPlayRequest(SpellingMode.Test, bookId, 0, "en"));
        var narrating = new List<bool>();
        // Every change of the narrating flag is kept, so the last entry shows its current state.
        play.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(play.IsNarating)) narrating.Add(play.IsNarating); };

        play.StartTestCommand.Execute(null);
        // Starting the test begins dictation at once, with the dispatcher running queued work
        // right away.
        Assert.True(narrating[^1]);
        play.PauseDictationCommand.Execute(null);
        Assert.False(narrating[^1]);
    }

    /// <summary>The app's container against the edge-function server and the given settings, with a parent signed up into a new family and AI turned on.</summary>
    private static async Task<(IHost Host, IAuthService Auth)> AppAsync(string family, params (string Key, string Value)[] settings)
    {
        // The functions address comes first, then the caller's settings, for example a microphone
        // file or a file to pick.
        settings = [("CloudBackend__Supabase__FunctionsUrl", await EdgeServer.UrlAsync()), .. settings];
        // The container reads the environment while it is built, so the settings are set just
        // before building.
        foreach (var (key, value) in settings) Environment.SetEnvironmentVariable(key, value);
        var host = AppServices.Build();
        // Environment variables belong to the whole process, so they are cleared once the host
        // exists and later hosts do not inherit them.
        foreach (var (key, _) in settings) Environment.SetEnvironmentVariable(key, null);
        var auth = host.Services.GetRequiredService<IAuthService>();
        await TestAccounts.ConfirmAsync(auth, host.Services.GetRequiredService<Supabase.Client>(), family);
        // Switches on AI consent, which the transcription and sheet reading in these tests depend
        // on.
        await host.Services.GetRequiredService<IAiConsentService>().EnableBothAsync();
        return (host, auth);
    }

    /// <summary>
    /// Makes a book of the given type in the signed-in family, titled "Week 1", with the whole text
    /// on page 1; newlines separate words.
    /// </summary>
    private static async Task<Guid> ListAsync(IHost host, IAuthService auth, BookContentType type, string text)
    {
        var bookId = await host.Services.GetRequiredService<IBookRepository>().CreateDraftAsync(new NewBookDraft(
            (await auth.GetFamilyIdAsync())!.Value, auth.CurrentUserId!.Value, "Week 1", ContentType: type));
        await host.Services.GetRequiredService<IPageRepository>().CreateAsync(bookId, 1, text, null);
        return bookId;
    }

    /// <summary>A photo of the words printed on a line.</summary>
    private static byte[] Printed(string words)
    {
        // A 640 by 200 pixel image is large enough for a short word at 72 points.
        using var surface = SKSurface.Create(new SKImageInfo(640, 200));
        surface.Canvas.Clear(SKColors.White);
        using var font = new SKFont(SKTypeface.Default, 72);
        using var ink = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        // The text starts 40 pixels from the left with its baseline at 130, leaving room above for
        // the letters' height.
        surface.Canvas.DrawText(words, 40, 130, font, ink);
        // Encodes the image as PNG bytes for writing to the file the picker returns.
        return surface.Snapshot().Encode(SKEncodedImageFormat.Png, 100).ToArray();
    }

    private static async Task WaitForAsync(Func<bool> done)
    {
        // Checks up to 100 times, 50 ms apart, which is about five seconds; on timeout it returns
        // quietly and the assertion that follows fails instead.
        for (var i = 0; i < 100 && !done(); i++)
            await Task.Delay(50);
    }
}
