using AlmeBex.Core.Appearance;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.License;
using AlmeBex.Core.Tiering;
using System.Reflection;
using AlmeBex.Services;
using AlmeBex.ViewModels;
using AlmeBex.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml.Controls;
using UglyToad.PdfPig;
using Uno.Extensions.Navigation;
using Xunit;

namespace AlmeBex.Tests;

public class AppTests
{
    [Fact]
    public void TheAppContainerHoldsTheSignInAndShellViewModelsAndWhatTheyNeed()
    {
        using var host = AppServices.Build();
        var services = host.Services;

        // The view models take the UI thread's dispatcher when built, which only the running app has,
        // so here the container is asked for them and for every service they resolve.
        var known = services.GetRequiredService<IServiceProviderIsService>();
        Assert.True(known.IsService(typeof(SignInViewModel)));
        Assert.True(known.IsService(typeof(ShellViewModel)));
        foreach (var parameter in typeof(SignInViewModel).GetConstructors().Single().GetParameters())
            Assert.NotNull(services.GetService(parameter.ParameterType));
        Assert.NotNull(services.GetRequiredService<ITierService>());
        Assert.NotNull(services.GetRequiredService<INotificationRepository>());
        Assert.NotNull(services.GetRequiredService<IUserRepository>());
        Assert.NotNull(services.GetRequiredService<IBookRepository>());
        Assert.NotNull(services.GetRequiredService<ISessionRepository>());

        Assert.False(services.GetRequiredService<IAuthService>().IsAuthenticated);
        Assert.IsType<CachedLicenseService>(services.GetRequiredService<ILicenseService>());
    }

    [Fact]
    public void AReadingSchemePickedInSettingsIsStillPickedAfterARestart()
    {
        using (var host = AppServices.Build())
            host.Services.GetRequiredService<IReadingAppearanceSettings>().SetScheme(ReadingSchemes.Night);
        using var restarted = AppServices.Build();
        Assert.Equal(ReadingSchemes.Night, restarted.Services.GetRequiredService<IReadingAppearanceSettings>().SchemeId);
    }

    [Fact]
    public void EveryShellMenuItemOpensAPageWhoseViewModelTheContainerBuilds()
    {
        using var host = AppServices.Build();
        var services = host.Services;
        var known = services.GetRequiredService<IServiceProviderIsService>();
        const BindingFlags members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        var items = typeof(ShellPage).GetProperties(members).Where(p => p.PropertyType == typeof(NavigationViewItem)).Select(p => p.Name).ToList();
        Assert.Equal(21, items.Count);
        // Settings is the menu's own item; the rest open the route of their name.
        foreach (var route in items.Select(ShellPage.MenuRoute).Append("Settings"))
        {
            var page = FrameNavigator.PageFor(route, typeof(App).Assembly);
            Assert.True(page is not null, $"no page for route {route}");
            // The pages take their view model from the container; it grabs the UI thread's dispatcher when built,
            // so here the container builds everything its constructor takes.
            var viewModels = page.GetFields(members).Select(f => f.FieldType).Concat(page.GetProperties(members).Select(p => p.PropertyType))
                .Where(t => t.Namespace == "AlmeBex.ViewModels" && t.Name.EndsWith("ViewModel"));
            foreach (var viewModel in viewModels)
            {
                Assert.True(known.IsService(viewModel), $"{viewModel.Name} is not registered");
                foreach (var parameter in viewModel.GetConstructors().MaxBy(c => c.GetParameters().Length)!.GetParameters())
                    Assert.True(parameter.HasDefaultValue || services.GetService(parameter.ParameterType) is not null,
                        $"{viewModel.Name} of route {route}: no {parameter.ParameterType.Name}");
            }
        }
    }

    [Fact]
    public async Task CompositionSheetPrintsItsTitleAndRunsItsSquaresOntoASecondPage()
    {
        using var host = AppServices.Build();
        var printer = host.Services.GetRequiredService<ICompositionSheetPrinter>();

        // 1000 squares are 40 rows of 25: the first A4 page holds 26 rows under the title and plan, the second the rest.
        var pdf = await printer.PrintAsync(1000, "我的暑假 My Summer", ["Beginning: the trip", "End: home again"], CancellationToken.None);

        using var document = PdfDocument.Open(pdf);
        Assert.Equal(2, document.NumberOfPages);
        var first = document.GetPage(1).Text;
        Assert.Contains("我的暑假 My Summer", first);
        Assert.Contains("Beginning: the trip", first);
    }
}
