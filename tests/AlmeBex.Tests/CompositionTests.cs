/*
 * Each test builds the app's own container, then signs up and confirms a parent in a new family
 * called Writers. With that account it drives the composition, worksheet and Ask Jas view models
 * and repositories against the local cloud database. SignedInAsync must run before any of these
 * services is used, so that they act as that account. The host it returns belongs to the caller,
 * and every test disposes of it with a using declaration.
 */
using AlmeBex.Core.Ai;
using AlmeBex.Core.Assistant.Actions;
using AlmeBex.Core.CloudBackend.Assistant;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Composition;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Services;
using AlmeBex.Services.Desktop;
using AlmeBex.Services.Editing;
using AlmeBex.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace AlmeBex.Tests;

/// <summary>Composition, worksheets and Ask Jas through the app's container; needs the local cloud database.</summary>
public class CompositionTests
{
    /// <summary>The app's container with a parent signed up, confirmed and in a new family.</summary>
    private static async Task<(IHost Host, SupabaseAuthService Auth)> SignedInAsync()
    {
        // Each call builds a new container, so no view model or repository state carries over from
        // one test to another.
        var host = AppServices.Build();
        var auth = host.Services.GetRequiredService<SupabaseAuthService>();
        await TestAccounts.ConfirmAsync(auth, host.Services.GetRequiredService<Supabase.Client>(), "Writers");
        return (host, auth);
    }

    [Fact]
    public async Task CompositionAttemptStartsFromAShippedPrompt()
    {
        var (host, auth) = await SignedInAsync();
        using var _ = host;
        var hub = host.Services.GetRequiredService<CompositionHubViewModel>();

        await hub.LoadAsync();
        // The suggested prompt must be one of the listed prompts, and starting it must store
        // exactly one attempt for the signed-in user.
        var suggested = hub.Suggested!;
        Assert.Contains(suggested, hub.Prompts);
        await hub.StartCommand.ExecuteAsync(suggested);

        var attempt = Assert.Single(await host.Services.GetRequiredService<ICompositionRepository>().GetForUserAsync(auth.CurrentUserId!.Value));
        // The stored attempt takes its prompt, language and school year from the hub, and its
        // family id must equal the account's Uid.
        Assert.Equal((suggested.Prompt.Key, suggested.Prompt.Title, hub.Language, hub.SchoolYear, auth.Uid),
            (attempt.PromptKey, attempt.PromptTitle, attempt.Language, attempt.SchoolYear, (Guid?)attempt.FamilyId));
        // Starting an attempt also refreshes the hub's past list, which then holds only this
        // attempt.
        Assert.Equal(attempt.Id, Assert.Single(hub.Past).Id);
    }

    [Fact]
    public async Task DismissedFindingStaysDismissedWhenTheCompositionIsReopened()
    {
        var (host, auth) = await SignedInAsync();
        using var _ = host;
        var compositions = host.Services.GetRequiredService<ICompositionRepository>();
        // The attempt, its one finding and the dismissal are all written through the repository
        // before any view model loads, so the page sees only what was stored.
        var attemptId = await compositions.StartAsync(new CompositionAttempt { UserId = auth.CurrentUserId!.Value, PromptTitle = "My day", FeedbackSummary = "Well told." });
        await compositions.RecordFindingsAsync(attemptId, CompositionAssessment.Empty with { Findings = [new CompositionFinding { Excerpt = "我" }] });
        await compositions.SetFindingDismissedAsync(Assert.Single(await compositions.GetFindingsAsync(attemptId)).Id, true);

        var page = host.Services.GetRequiredService<CompositionWriteViewModel>();
        await page.LoadAsync(attemptId);
        Assert.True(Assert.Single(page.Findings).IsDismissed);
        // A dismissed finding is still listed but does not count, so HasNoFindings is true while
        // the only finding is dismissed.
        Assert.True(page.HasNoFindings);

        // Put back, the finding is one to look at again.
        await page.ToggleDismissCommand.ExecuteAsync(page.Findings[0]);
        Assert.False(page.HasNoFindings);
    }

    [Fact]
    public async Task WorksheetSessionIsCreatedWithItsPage()
    {
        var (host, _) = await SignedInAsync();
        using var __ = host;
        var worksheets = host.Services.GetRequiredService<IWorksheetRepository>();

        // The page carries only a few bytes; the test checks only that the title and OCR text are
        // stored with the session.
        var page = new WorksheetPageImage { Stream = new MemoryStream([0x89, 0x50, 0x4E, 0x47]), LocalPath = "page-1.png" };
        var session = await worksheets.CreateSessionAsync([page], "3 + 4 = ?", "Sums");

        var stored = (await worksheets.GetSessionByIdAsync(session.Id))!;
        Assert.Equal(("Sums", "3 + 4 = ?"), (stored.Title, stored.OcrText));
    }

    [Fact]
    public async Task ReopenedWorksheetHasEveryPageAddedOnesIncluded()
    {
        var (host, _) = await SignedInAsync();
        using var __ = host;
        var folder = Directory.CreateTempSubdirectory("almebex-sheet-").FullName;
        var devices = host.Services.GetRequiredService<DesktopDevices>();
        (devices.PickFiles, devices.CameraImage) = ([Path.Combine(folder, "page-1.png")], Path.Combine(folder, "page-2.png"));
        await File.WriteAllBytesAsync(devices.PickFiles[0], [0x89, 0x50, 0x4E, 0x47, 1]);
        await File.WriteAllBytesAsync(devices.CameraImage, [0x89, 0x50, 0x4E, 0x47, 2]);
        // View models take the UI thread's dispatcher when they are built, so the test acts as
        // that thread before resolving one.
        TestAccounts.ActAsUiThread();
        var vm = host.Services.GetRequiredService<ExplainWorksheetViewModel>();

        // The order matters: the session starts from the picked file, the camera page is added,
        // and then the added pages are saved to the session.
        await vm.StartFromFileCommand.ExecuteAsync(null);
        await vm.AddPageFromCameraCommand.ExecuteAsync(null);
        await vm.AddPagesToSessionCommand.ExecuteAsync(null);

        var reopened = host.Services.GetRequiredService<ExplainWorksheetViewModel>();
        await reopened.LoadHistoryAsync();
        // History must hold one session, and opening it must bring back both pages, the picked one
        // and the added one.
        await reopened.OpenHistoryItemAsync(Assert.Single(reopened.History).Id);
        Assert.Equal(2, reopened.PageCount);
    }

    [Fact]
    public async Task AskJasPlanIsParsedAndCarriedOutOnABook()
    {
        var (host, auth) = await SignedInAsync();
        using var _ = host;
        var books = host.Services.GetRequiredService<IBookRepository>();
        var bookId = await books.CreateDraftAsync(new NewBookDraft(auth.Uid!.Value, auth.CurrentUserId!.Value, "The Cat"));

        // The $$ raw string fills in {{bookId}} while single braces stay literal JSON.
        var parsed = ActionPlanParser.Parse($$"""
            {"summary": "Rename \"The Cat\".", "actions": [
              {"type": "rename_book", "bookId": "{{bookId}}", "bookTitle": "The Cat", "title": "The Black Cat"},
              {"type": "paint_book", "bookId": "{{bookId}}"}]}
            """);
        // The parser drops only the paint_book action, so the plan keeps the rename alone.
        Assert.Single(parsed.Dropped);
        var report = await host.Services.GetRequiredService<LibraryActionExecutor>().ExecuteAsync(parsed.Plan);

        // The dropped action is never run, which leaves one success and no failures.
        Assert.Equal((1, 0), (report.Succeeded, report.Failed));
        Assert.Equal("The Black Cat", (await books.GetByIdAsync(bookId)).Title);

        // Jas greets from Jas's side of the chat, and the cloud voice speaks nothing before the family agrees to cloud AI.
        TestAccounts.ActAsUiThread();
        // The greeting is the first message, present before anything is sent.
        var greeting = host.Services.GetRequiredService<AskJasViewModel>().Messages[0];
        Assert.False(greeting.IsUser);
        await Assert.ThrowsAsync<AiConsentRequiredException>(() =>
            host.Services.GetRequiredService<ICloudTtsService>().SynthesizeAsync(greeting.Text, "", default));
    }
}
