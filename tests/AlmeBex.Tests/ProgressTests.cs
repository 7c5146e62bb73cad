/*
 * Uses the app's own service container against the local cloud database to check the progress
 * page's view model. It filters readings by the picked language, deletes a listening session, and
 * builds a listening row's detail from its questions. Each test builds and disposes its own host
 * and signs up a new family, so the only data present is what the test saves.
 */
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Enrichment;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace AlmeBex.Tests;

/// <summary>Needs the local cloud database that .ci/db starts.</summary>
public class ProgressTests
{
    /// <summary>A parent signs up through the app's container and makes a family.</summary>
    private static async Task<IAuthService> SignUpAsync(IServiceProvider services)
    {
        var auth = services.GetRequiredService<IAuthService>();
        // ConfirmAsync signs up through the container's auth service and its Supabase client, so
        // later services from the same container act as this user.
        await TestAccounts.ConfirmAsync(auth, services.GetRequiredService<Supabase.Client>(), "Progress family");
        return auth;
    }

    /// <summary>The progress page's view model as the app's container builds it.</summary>
    private static ReadingPortfolioViewModel PortfolioFor(IServiceProvider services)
    {
        // Runs before the view model is resolved, so it is already in effect for whatever the view
        // model does while it is built.
        TestAccounts.ActAsUiThread();
        return services.GetRequiredService<ReadingPortfolioViewModel>();
    }

    [Fact]
    public async Task ProgressPageListsOnlyTheReadingsInThePickedLanguage()
    {
        using var host = AppServices.Build();
        var services = host.Services;
        var auth = await SignUpAsync(services);
        var me = auth.CurrentUserId!.Value;

        // A book in English and one in Chinese, each read once, as the library and the reading page save them.
        var books = services.GetRequiredService<IBookRepository>();
        var sessions = services.GetRequiredService<ISessionRepository>();
        // One book per language, each with one completed reading.
        foreach (var (title, language) in new[] { ("The Cat", "en"), ("小猫", "zh") })
        {
            var bookId = Guid.NewGuid();
            // A book is written with ImportAtomicAsync and then closed with
            // FinishAtomicImportAsync for its single page, in that order.
            await books.ImportAtomicAsync(new AtomicBookImport
            {
                BookId = bookId, Language = language, PageCount = 1,
                InitialMetadata = new DerivedBookMetadata(title, language, null, null, null, 1),
            });
            await books.FinishAtomicImportAsync(bookId, 1);
            var sessionId = await sessions.StartAsync(me, bookId, SessionMode.ReadAloud, "test", "1.0");
            // The analysis scores 8 of 10 words at 80% against the whole book.
            await sessions.CompleteAsync(sessionId, new Analysis
            {
                SessionId = sessionId, OverallScorePct = 80, WordsExpected = 10, WordsCorrect = 8,
                GeneratedAt = DateTimeOffset.UtcNow, ReferenceScope = "book",
            });
        }

        var vm = PortfolioFor(services);
        await vm.LoadAsync();
        // The language list holds the two languages read, followed by an entry with an empty code,
        // and with more than one entry the picker is shown.
        Assert.Equal(["en", "zh", ""], vm.Languages.Select(l => l.Code));
        Assert.True(vm.ShowLanguagePicker);
        // Sorted before comparing because the history's order is not what is tested.
        Assert.Equal(["The Cat", "小猫"], vm.History.Select(r => r.Title).Order(StringComparer.Ordinal));

        // Choosing a language starts a reload, and the loop waits for it to finish before checking
        // the filtered history.
        vm.SelectedLanguage = vm.Languages.Single(l => l.Code == "zh");
        while (vm.IsLoading) await Task.Delay(50);
        Assert.Equal("小猫", Assert.Single(vm.History).Title);
        // The count text is checked as it stands, one reading with the word "readings".
        Assert.Equal("1 readings", vm.ReadingsText);
    }

    [Fact]
    public async Task ListeningSessionDeletedFromTheProgressPageIsGone()
    {
        using var host = AppServices.Build();
        var services = host.Services;
        var user = (await SignUpAsync(services)).CurrentUser!;
        var listening = services.GetRequiredService<IListeningSessionRepository>();
        await listening.SaveAsync(new ListeningSession
        {
            Id = Guid.NewGuid(), UserId = user.Id, FamilyId = user.FamilyId, Language = "en", PassageText = "The cat sat.",
            VoiceKind = "device", StartedAt = DateTimeOffset.UtcNow,
        });

        // The row as the page lists it: the badges' titles need the app's resources, which a test has not, so the
        // list is not loaded here.
        var row = new ListeningHistoryRow(Assert.Single(await listening.GetForUserAsync(user.Id)), "Parent");
        // A fresh view model from the container does the delete, with no list loaded first.
        await PortfolioFor(services).DeleteListeningAsync(row);

        Assert.Empty(await listening.GetForUserAsync(user.Id));
    }

    [Fact]
    public async Task ListeningSessionsRowCarriesItsScore()
    {
        using var host = AppServices.Build();
        var services = host.Services;
        var user = (await SignUpAsync(services)).CurrentUser!;
        var listening = services.GetRequiredService<IListeningSessionRepository>();
        await listening.SaveAsync(new ListeningSession
        {
            Id = Guid.NewGuid(), UserId = user.Id, FamilyId = user.FamilyId, Language = "en", PassageText = "The cat sat on the mat.",
            VoiceKind = "device", StartedAt = DateTimeOffset.UtcNow, Scored = true, BookTitleSnapshot = "Pets",
            Items =
            [
                new() { QuestionIndex = 0, Prompt = "Who sat?", Options = ["cat", "dog"], CorrectIndex = 0, SelectedIndex = 0 },
                new() { QuestionIndex = 1, Prompt = "Where?", Options = ["bed", "mat"], CorrectIndex = 1, SelectedIndex = 0 },
            ],
        });

        var row = new ListeningHistoryRow(Assert.Single(await listening.GetForUserAsync(user.Id)), "Parent");

        // The detail joins the book title snapshot with the score. The first question's pick
        // matches its answer and the second's does not, so 1 of 2 is right.
        Assert.Equal("Pets · 1/2", row.Detail);
    }
}
