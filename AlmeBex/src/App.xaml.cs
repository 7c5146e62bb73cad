using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Uno.Extensions.Navigation;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Sync;
using AlmeBex.Core.CloudBackend.License;

namespace AlmeBex;

public partial class App : AppBase
{
    public App()
    {
        this.InitializeComponent();
    }

    /// <summary>The app's host; its container is the one every locator hands out.</summary>
    public static new IHost? Host { get; private set; }

    public static new IServiceProvider Services => Host!.Services;

    public static new AppBase Current => (AppBase)Application.Current;

    public static AlmeBex.Telemetry.AppTelemetry Telemetry => Services.GetRequiredService<AlmeBex.Telemetry.AppTelemetry>();

    /// <summary>True while the launch is still restoring the session and choosing the first page.</summary>
    public static bool IsBooting { get; private set; } = true;

    /// <summary>Set when the launch found a valid licence; cleared by the no-licence page's sign-out.</summary>
    public static bool EntitledOnLaunch { get; set; }

    /// <summary>The link the app was started with (its first argument); the shell opens it once it is up.</summary>
    public static string? LaunchLink { get; set; }

    /// <summary>Opens a notification's article; null lets the page open it in its own frame.</summary>
    public static Action<Guid?>? NavigateToArticle { get; set; }

    public Window? MainWindow { get; private set; }

    private Frame? _rootFrame;
    private (bool, Guid?, Guid?)? _routedFor;

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        Host = AppServices.Build();
        Ioc.Default.ConfigureServices(Host.Services);
        AlmeBex.Services.AppTypeScale.Apply(Resources);

        _rootFrame = new Frame();
        MainWindow = new Window { Title = "AlmeBex", Content = _rootFrame };
        AlmeBex.MainWindow.Instance = MainWindow;
        MainWindow.Activate();

        var auth = Services.GetRequiredService<IAuthService>();
        AuthHost.CurrentOrNull = auth;
        AlmeBex.Core.Diagnostics.NonFatalLog.Logger = Services.GetRequiredService<ILogger<App>>();
        Services.GetRequiredService<AlmeBex.Core.Localization.ILanguageService>().ApplyAtStartup();
        try
        {
            await Host.StartAsync();
            await auth.InitializeAsync();
            Services.GetRequiredService<ISyncEngine>().Start();
        }
        catch (Exception e)
        {
            Services.GetRequiredService<ILogger<App>>().LogError(e, "A start-up step failed; the app goes on with what started");
        }
        auth.AuthStateChanged += (_, _) => MainWindow.DispatcherQueue.TryEnqueue(() => _ = ShowStartPageAsync());
        await ShowStartPageAsync();
        IsBooting = false;
    }

    /// <summary>
    /// The gate every launch and sign-in passes: signed out → sign-in; signed in without a family →
    /// accept the invitation waiting for the address, else create one; a family without a valid
    /// licence → the no-licence page; else the shell.
    /// Runs again only when the signed-in account or its family changes, not on a token refresh.
    /// </summary>
    private async Task ShowStartPageAsync()
    {
        var auth = Services.GetRequiredService<IAuthService>();
        var state = (auth.IsAuthenticated, auth.CurrentAuthUserId, auth.Uid);
        if (_routedFor == state) return;
        _routedFor = state;
        if (!auth.IsAuthenticated)
        {
            await GoAsync("SignIn");
            return;
        }
        if (!auth.HasAppUser && await PendingInviteIdAsync() is { } inviteId && await GoAsync("AcceptInvite", inviteId))
            return;
        if (!auth.HasAppUser && await GoAsync("CreateFamily"))
            return;
        var licence = await GetLicenceAsync();
        EntitledOnLaunch = licence?.IsValid == true;
        // The tier the last run saved is only a start value: the licence decides it again.
        Services.GetRequiredService<AlmeBex.Core.Tiering.ITierService>().SetTier(licence?.GrantedTier ?? AlmeBex.Licensing.Contracts.Tier.Free);
        await GoAsync(EntitledOnLaunch ? "Shell" : "NoLicense");
        // A family just created here opens the first-run page over it, once; Later goes back to it.
        if (Services.GetRequiredService<AlmeBex.Services.FirstRunFastPathTracker>().IsDue)
            await GoAsync("FirstRun");
    }

    /// <summary>Opens the page of <paramref name="route"/> unless it is already on screen.</summary>
    private async Task<bool> GoAsync(string route, object? data = null) =>
        _rootFrame!.Content?.GetType().Name == route + "Page" || await new FrameNavigator(_rootFrame).NavigateRouteAsync(this, route, data);

    /// <summary>The invitation waiting for the signed-in address, if any.</summary>
    private static async Task<Guid?> PendingInviteIdAsync()
    {
        try
        {
            return (await Services.GetRequiredService<AlmeBex.Core.CloudBackend.Data.Repositories.IFamilyInviteRepository>().GetPendingForMeAsync()).FirstOrDefault()?.Id;
        }
        catch (Exception e)
        {
            Services.GetRequiredService<ILogger<App>>().LogWarning(e, "Looking up a pending invitation failed");
            return null;
        }
    }

    private static async Task<AlmeBex.Licensing.Contracts.LicenseInfo?> GetLicenceAsync()
    {
        try
        {
            return await Services.GetRequiredService<ILicenseService>().GetAsync();
        }
        catch (Exception e)
        {
            Services.GetRequiredService<ILogger<App>>().LogWarning(e, "Licence check failed");
            return null;
        }
    }

    public Task SignOutAsync() => Services.GetRequiredService<IAuthService>().SignOutAsync();
}
