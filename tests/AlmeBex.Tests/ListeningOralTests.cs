/*
 * Runs end-to-end tests of the listening quiz, oral practice, the oral session report and activity
 * reassignment against the local database and the edge-function server. Most tests sign up new
 * accounts through SignUpAsync, build repositories or view models on that account's client, drive
 * them the way the page would, and then read the stored rows back. The oral practice test instead
 * builds the whole app container and feeds it a synthesized recording as its microphone. Being in
 * the EdgeServer collection, these tests run one at a time with every other test in that
 * collection.
 */
using System.Diagnostics;
using AlmeBex.Core.CloudBackend.Ai;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Comprehension;
using AlmeBex.Core.CloudBackend.Configuration;
using AlmeBex.Core.CloudBackend.Connectivity;
using AlmeBex.Core.CloudBackend.Data.Reassign;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Enrichment;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Services.Desktop;
using AlmeBex.ViewModels;
using ActivityKind = AlmeBex.Core.CloudBackend.Data.Reassign.ActivityKind;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace AlmeBex.Tests;

/// <summary>The listening quiz and the oral session report, against the local cloud database and the edge-function server.</summary>
[Collection(nameof(EdgeServer))]
public class ListeningOralTests
{
    /// <summary>An account signs up and confirms the mailed code; a parent then makes a family, a reader joins one by its code.</summary>
    private async Task<(Supabase.Client Client, SupabaseAuthService Auth, EdgeFunctionClient Edge)> SignUpAsync(string? joinCode = null)
    {
        // A family name is passed only when there is no join code, so a parent makes a new family
        // while a reader joins an existing one instead of owning a family of its own.
        var (client, auth, _, _) = await TestAccounts.SignUpAsync(joinCode is null ? "Test family" : null);
        if (joinCode is not null) await auth.JoinFamilyAsync(joinCode, "Reader");
        var options = new CloudBackendOptions();
        // Each call makes its own options, aimed at the local edge-function server, so the
        // returned EdgeFunctionClient talks to that server as this account.
        options.Supabase.FunctionsUrl = await EdgeServer.UrlAsync();
        return (client, auth, new EdgeFunctionClient(client, options, NullLogger<EdgeFunctionClient>.Instance));
    }

    [Fact]
    public async Task ListeningAnswersAreCheckedAndSavedWithTheSessionsScore()
    {
        // The edge-function client is used here for the comprehension check service, which
        // supplies the quiz questions through the edge server.
        var (client, auth, functions) = await SignUpAsync();
        var listening = new SupabaseListeningSessionRepository(client, auth, NullLogger<SupabaseListeningSessionRepository>.Instance);
        // Loading the passages (books, pages, sessions) is not part of this path.
        var vm = new ListeningViewModel(null!, null!, null!,
            new EdgeFunctionComprehensionCheckService(functions, NullLogger<EdgeFunctionComprehensionCheckService>.Instance),
            listening, auth, NullLogger<ListeningViewModel>.Instance)
        {
            SelectedPassage = new(new Book { Id = Guid.NewGuid(), Title = "Pets", Language = "en" },
                "The little cat slept on the warm carpet. A brown puppy chased the yellow ball. Grandma baked delicious biscuits.", 1),
        };

        // Starting the quiz fills Questions from the check service for the selected passage text.
        await vm.StartCommand.ExecuteAsync(null);
        // Every question gets option index 1, so the saved items checked below must all carry 1,
        // whichever answer is right.
        foreach (var question in vm.Questions) question.SelectedIndex = 1;
        await vm.SubmitCommand.ExecuteAsync(null);

        // Exactly one listening session must exist for the user, which shows that submitting saved
        // a single row.
        var row = Assert.Single(await listening.GetForUserAsync(auth.CurrentUserId!.Value));
        var saved = await listening.GetAsync(row.Id);
        Assert.True(saved.Scored);
        Assert.NotNull(saved.CompletedAt);
        Assert.Equal(vm.Questions.Count, saved.Items.Count);
        Assert.All(saved.Items, i => Assert.Equal(1, i.SelectedIndex));
        Assert.True(vm.IsResult);
        // The summary must begin with the stored score, for example "2 of 3 right" when two of
        // three answers were correct.
        Assert.StartsWith($"{saved.Score.Correct} of {saved.Score.Total} right", vm.ResultSummary);
    }

    [Fact]
    public async Task AConsentStoredOnAnotherDeviceLetsTheFirstOralTurnBeTranscribed()
    {
        var microphone = Path.Combine(Directory.CreateTempSubdirectory("almebex-mic-").FullName, "said.wav");
        // A speech synthesizer writes the word "hello" into the WAV file that the app then reads
        // as its microphone.
        await Process.Start("espeak-ng", ["-w", microphone, "hello"])!.WaitForExitAsync();
        using var host = AppServices.Build();
        var services = host.Services;
        services.GetRequiredService<CloudBackendOptions>().Supabase.FunctionsUrl = await EdgeServer.UrlAsync();
        services.GetRequiredService<DesktopDevices>().MicrophoneWav = microphone;
        var (auth, client, books) = (services.GetRequiredService<IAuthService>(), services.GetRequiredService<Supabase.Client>(),
            services.GetRequiredService<IBookRepository>());
        // The account signs up through the app's own auth service, so every service in the
        // container acts as this parent.
        await TestAccounts.ConfirmAsync(auth, client, "Oral family");
        // The family's yes, given on another device.
        await new AiConsentService(client, auth, NullLogger<AiConsentService>.Instance).SaveAsync(true);
        var bookId = await books.CreateDraftAsync(new NewBookDraft(auth.Uid!.Value, auth.CurrentUserId!.Value, "Greetings"));
        await services.GetRequiredService<IPageRepository>().CreateAsync(bookId, 1, "Hello, how are you?", "");
        // The view model takes the dispatcher when it is built, so this must run before it is
        // resolved on the next line.
        TestAccounts.ActAsUiThread();
        var vm = services.GetRequiredService<OralPracticeViewModel>();
        var videoButtonsAsked = false;
        // Records whether the video command could run each time its executable state was
        // announced.
        vm.WatchedVideoCommand.CanExecuteChanged += (_, _) => videoButtonsAsked = vm.WatchedVideoCommand.CanExecute(null);

        // Choosing a book loads its pages in the background; the loop that follows waits, with no
        // time limit, until a page is selected.
        vm.SelectedBook = await books.GetByIdAsync(bookId);
        while (vm.SelectedPage is null) await Task.Delay(50);
        Assert.True(videoButtonsAsked);
        await vm.StartCommand.ExecuteAsync(null);
        // One talk turn records the microphone file and sends it to be transcribed, which needs
        // the family's AI consent.
        await vm.TalkCommand.ExecuteAsync(null);

        var oral = services.GetRequiredService<IOralSessionRepository>();
        var session = Assert.Single(await oral.GetRecentAsync(auth.CurrentUserId));
        // A non-empty learner turn shows the transcription happened, even though consent was saved
        // by a separate service instance.
        Assert.NotEmpty((await oral.GetTurnsAsync(session.Id)).Single(t => t.Speaker == "learner").Text);
    }

    [Fact]
    public async Task OralReportDeletesItsSession()
    {
        var (client, auth, _) = await SignUpAsync();
        var oral = new SupabaseOralSessionRepository(client, auth, NullLogger<SupabaseOralSessionRepository>.Instance);
        var id = await oral.StartAsync(new OralSession
        {
            UserId = auth.CurrentUserId!.Value, FamilyId = auth.Uid!.Value, Language = "en", StartedAt = DateTimeOffset.UtcNow,
        });
        using var host = AppServices.Build();
        // The repository and auth service of the signed-up account are passed in explicitly; the
        // container supplies everything else the report needs.
        var vm = ActivatorUtilities.CreateInstance<OralSessionReportViewModel>(host.Services, oral, (IAuthService)auth);
        var gone = false;
        vm.Gone += (_, _) => gone = true;

        await vm.LoadAsync(new OralSessionReportRequest(id, auth.CurrentUserId!.Value, "Parent", ""));
        await vm.DeleteAsync();

        Assert.True(gone);
        // After deletion, looking the session up returns null.
        Assert.Null(await oral.GetAsync(id));
    }

    [Fact]
    public async Task ActivityMovesToAnotherReaderOfTheFamilyOnly()
    {
        var (client, parent, functions) = await SignUpAsync();
        // The join code is made in the parent's family, so this reader belongs to it, while the
        // stranger gets a family of its own.
        var (_, reader, _) = await SignUpAsync(await parent.GenerateJoinCodeAsync(UserRole.User));
        var (_, stranger, _) = await SignUpAsync();
        var oral = new SupabaseOralSessionRepository(client, parent, NullLogger<SupabaseOralSessionRepository>.Instance);
        var id = await oral.StartAsync(new OralSession
        {
            UserId = parent.CurrentUserId!.Value, FamilyId = parent.Uid!.Value, Language = "en", StartedAt = DateTimeOffset.UtcNow,
        });
        var reassign = new EdgeFunctionActivityReassignService(functions, parent, NullLogger<EdgeFunctionActivityReassignService>.Instance);

        // Moving the session to a reader outside the family must fail.
        await Assert.ThrowsAnyAsync<Exception>(() => reassign.ReassignAsync(ActivityKind.Oral, id, stranger.CurrentUserId!.Value));
        await reassign.ReassignAsync(ActivityKind.Oral, id, reader.CurrentUserId!.Value);

        var moved = (await oral.GetAsync(id))!;
        // Both the user id and the family id must now be the reader's, so the row moves into the
        // reader's family too.
        Assert.Equal((reader.CurrentUserId!.Value, reader.Uid!.Value), (moved.UserId, moved.FamilyId));
    }
}
