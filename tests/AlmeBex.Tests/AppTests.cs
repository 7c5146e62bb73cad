using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.License;
using AlmeBex.Core.Tiering;
using AlmeBex.ViewModels;
using Microsoft.Extensions.DependencyInjection;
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
}
