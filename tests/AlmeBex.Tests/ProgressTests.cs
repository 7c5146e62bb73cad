using System.Reflection;
using System.Text.RegularExpressions;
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
    [Fact]
    public async Task ProgressPageListsOnlyTheReadingsInThePickedLanguage()
    {
        using var host = AppServices.Build();
        var services = host.Services;
        var auth = services.GetRequiredService<IAuthService>();
        var email = $"progress-{Guid.NewGuid():N}@example.test";
        await auth.SignUpWithPasswordAsync(email, "correct horse");
        var mail = await File.ReadAllTextAsync(Path.Combine(services.GetRequiredService<Supabase.Client>().Auth.MailFolder, email + ".txt"));
        await auth.VerifySignUpCodeAsync(email, Regex.Match(mail, @"code is (\d+)").Groups[1].Value);
        await auth.CreateFamilyAsync("Progress family", "Parent", seatsAllocated: 2);
        var me = auth.CurrentUserId!.Value;

        // A book in English and one in Chinese, each read once, as the library and the reading page save them.
        var books = services.GetRequiredService<IBookRepository>();
        var sessions = services.GetRequiredService<ISessionRepository>();
        foreach (var (title, language) in new[] { ("The Cat", "en"), ("小猫", "zh") })
        {
            var bookId = Guid.NewGuid();
            await books.ImportAtomicAsync(new AtomicBookImport
            {
                BookId = bookId, Language = language, PageCount = 1,
                InitialMetadata = new DerivedBookMetadata(title, language, null, null, null, 1),
            });
            await books.FinishAtomicImportAsync(bookId, 1);
            var sessionId = await sessions.StartAsync(me, bookId, SessionMode.ReadAloud, "test", "1.0");
            await sessions.CompleteAsync(sessionId, new Analysis
            {
                SessionId = sessionId, OverallScorePct = 80, WordsExpected = 10, WordsCorrect = 8,
                GeneratedAt = DateTimeOffset.UtcNow, ReferenceScope = "book",
            });
        }

        // The view model takes the UI thread's dispatcher when built; here no thread is the UI thread.
        typeof(Microsoft.UI.Dispatching.DispatcherQueue).Assembly.GetType("Uno.UI.Dispatching.NativeDispatcher")!
            .GetField("HasThreadAccessOverride", BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, () => false);
        var vm = services.GetRequiredService<ReadingPortfolioViewModel>();
        await vm.LoadAsync();
        Assert.Equal(["en", "zh", ""], vm.Languages.Select(l => l.Code));
        Assert.True(vm.ShowLanguagePicker);
        Assert.Equal(["The Cat", "小猫"], vm.History.Select(r => r.Title).Order(StringComparer.Ordinal));

        vm.SelectedLanguage = vm.Languages.Single(l => l.Code == "zh");
        while (vm.IsLoading) await Task.Delay(50);
        Assert.Equal("小猫", Assert.Single(vm.History).Title);
        Assert.Equal("1 readings", vm.ReadingsText);
    }
}
