namespace AlmeBex.Views;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Uno.Extensions.Navigation;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.License;
using AlmeBex.Core.Store;
using AlmeBex.Services;

/// <summary>
/// First-run welcome page. The only thing it gains the user is a one-time 7‑day
/// in-app full-access trial. Two states:
/// <list type="bullet">
/// <item><description><b>Offer available</b> — "Start 7-day trial"; either way the
/// user stays on the free tier afterwards.</description></item>
/// <item><description><b>No offer</b> — no trial is offered (strictly one per
/// account); the page explains this and shows a Continue button.</description></item>
/// </list>
/// </summary>
public sealed partial class GettingStartedPage : Page
{
    private readonly IAuthService _auth;
    private readonly IInAppTrialService _trial;
    private readonly LocalOnboardingStore _onboarding;
    private readonly Microsoft.Extensions.Logging.ILogger<GettingStartedPage> _logger;

    /// <summary>
    /// Once set (by either button) the page won't navigate again.
    /// </summary>
    private bool _trialStarted;

    /// <summary>Initializes a new instance of the <see cref="GettingStartedPage"/> class.</summary>
    public GettingStartedPage()
    {
        InitializeComponent();
        // The host must already be built when the page is constructed; the following lookups use
        // it without the null-forgiving operator.
        _auth = App.Host!.Services.GetRequiredService<IAuthService>();
        _trial = App.Host.Services.GetRequiredService<IInAppTrialService>();
        _onboarding = App.Host.Services.GetRequiredService<LocalOnboardingStore>();

        _logger = App.Host.Services.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>()
            .CreateLogger<GettingStartedPage>();
    }

    /// <inheritdoc />
    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        ShowPage();
    }

    /// <summary>
    /// Sends the user forward, once, to the root navigator's next page.
    /// </summary>
    private void MoveOn()
    {
        if (_trialStarted)
        {
            return;
        }

        // Set before navigating so that a later click on either Continue or the trial path returns
        // early instead of routing twice.
        _trialStarted = true;
        this.Navigator()?.NavigateRouteAsync(this, "_RootNavigator/Opened");
    }

    /// <summary>
    /// The welcome copy: the offer for an account that can still start its trial,
    /// or a short explanation that this device still uses the free tier.
    /// </summary>
    private void ShowPage()
    {
        // Every navigation to the page starts from the same blank state; the trial button only
        // reappears once the offer lookup says it is available.
        AccessBody.Text = "";
        AccessTitle.Text = "";
        TrialMessage.Text = "";
        StartTrialButton.Visibility = Visibility.Collapsed;
        SettingUpPanel.Visibility = Visibility.Collapsed;
        AccessPanel.Visibility = Visibility.Collapsed;
        ContinueButton.Visibility = Visibility.Collapsed;

        Func<Task> loadOffer = async () =>
        {
            var offer = await _trial.GetOfferAsync(CancellationToken.None);

            // With no offer, only Continue is shown and the trial button stays collapsed.
            if (offer is not { Enabled: true, Eligible: true })
            {
                // For any reason an offer can't be offered (usually
                // AlreadyUsedTrial): say why and let them leave.
                ShowNoTrialOffer();
                return;
            }

            StartTrialButton.Visibility = Visibility.Visible;
        };
        // Not awaited, so OnNavigatedTo returns at once and the buttons appear when the offer
        // lookup completes.
        _ = loadOffer();
    }

    /// <summary>Explains that no trial is available and offers Continue only.</summary>
    private void ShowNoTrialOffer()
    {
        AccessBody.Text = "";
        AccessTitle.Text = "";
        AccessPanel.Visibility = Visibility.Visible;
        ContinueButton.Visibility = Visibility.Visible;
        StartTrialButton.Visibility = Visibility.Collapsed;
    }

    private async void OnStartTrial(object sender, RoutedEventArgs e)
    {
        // Hidden before the await so the trial can't be started a second time while the request is
        // still running.
        StartTrialButton.Visibility = Visibility.Collapsed;
        SettingUpPanel.Visibility = Visibility.Visible;
        SettingUpRing.IsActive = true;

        var result = await _trial.StartAsync("getting_started", CancellationToken.None);
        if (!result.Started)
        {
            SettingUpRing.IsActive = false;
            SettingUpPanel.Visibility = Visibility.Collapsed;
            AccessPanel.Visibility = Visibility.Visible;
            AccessTitle.Text = "You can't start the trial right now.";
            AccessBody.Text = "Use the fix below to choose the AlmeBex account with the subscription first, then come back and choose Start 7-day trial.";
            return;
        }

        SetMessage("You have a 7-day trial");
        MoveOn();
    }

    /// <summary>Shows a single line of at-the-bottom confirmation.</summary>
    private void SetMessage(string text)
    {
        // Cleared first so each call replaces the line rather than appending to it.
        TrialMessage.Inlines.Clear();
        TrialMessage.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = text });
    }

    /// <summary>
    /// "Get AlmeBex": the website's download page, opened through the signed handoff so the
    /// user arrives signed in. A failed handoff is logged and nothing opens.
    /// </summary>
    private async void OnOpenHelp(object sender, RoutedEventArgs e)
    {
        try
        {
            var handoff = App.Host!.Services.GetService<AlmeBex.Core.CloudBackend.Enrichment.IAppWebHandoffService>();
            if (handoff is null)
                return;
            var url = await handoff.CreateHandoffUrlAsync(destination: "download");
            await Windows.System.Launcher.LaunchUriAsync(new Uri(url));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not open the download page");
        }
    }

    private void OnContinue(object sender, RoutedEventArgs e) => MoveOn();
}
