/*
 * Code-behind for the Home screen: it resolves its services from the app container when
 * constructed, announces itself and awaits Load when navigated to, and turns each button click
 * into a telemetry action followed by a navigation request on the weak-reference messenger.
 * Checklist rows are drawn with ShowStep, and ReportNewSteps compares the current checklist state
 * with the steps the onboarding store already holds as reported before recording the new set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.Messaging;
using Velbelor.Telemetry;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.License;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Navigation;
using AlmeBex.Core.ViewModels;
using AlmeBex.Core.ViewModels.Navigation;
using AlmeBex.Core.Onboarding;
using AlmeBex.Licensing.Contracts;
using AlmeBex.Services;
using Page = Microsoft.UI.Xaml.Controls.Page;

namespace AlmeBex.Views;

public sealed partial class HomePage : Page
{
    /// <summary>
    /// A destination reachable from the Home screen.
    /// </summary>
    public sealed record HomeTile(
        string Name,
        Type Page,
        Symbol Symbol,
        string Title,
        string Body)
    {
        /// <summary>
        /// For example, a tile whose Name is "Library" gets the id "HomeTile_Library".
        /// </summary>
        public string AutomationId => $"HomeTile_{Name}";

        /// <summary>What a screen reader announces when the tile is focused.</summary>
        public string AccessibleName => $"{Title}. {Body}";
    }

    private readonly IAuthService _auth;
    private readonly ILicenseService _licence;
    private readonly IUserRepository _users;
    private readonly ISessionRepository _sessions;
    private readonly IBookRepository _books;
    private readonly LocalOnboardingStore _onboarding;
    private readonly IAppWebHandoffLauncher _handoff;
    private readonly IVelbelorTelemetry _telemetry;
    private readonly ILogger<HomePage> _logger;

    public HomePage()
    {
        InitializeComponent();
        // GetRequiredService throws when a service is not registered, so the page cannot be built
        // unless all nine are available.
        var services = App.Services;
        _auth = services.GetRequiredService<IAuthService>();
        _licence = services.GetRequiredService<ILicenseService>();
        _users = services.GetRequiredService<IUserRepository>();
        _sessions = services.GetRequiredService<ISessionRepository>();
        _books = services.GetRequiredService<IBookRepository>();
        _onboarding = services.GetRequiredService<LocalOnboardingStore>();
        _handoff = services.GetRequiredService<IAppWebHandoffLauncher>();
        _telemetry = services.GetRequiredService<IVelbelorTelemetry>();
        _logger = services.GetRequiredService<ILogger<HomePage>>();
    }

    /// <summary>
    /// Read from the current user on every access, so it follows sign-in changes without caching.
    /// </summary>
    private bool IsAdult => LicenceState.IsAdult(_auth.CurrentUser);

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        WeakReferenceMessenger.Default.Send(new PageNavigatedMessage(typeof(HomePage)));
        // Navigation telemetry is sent here only when TryGo returns false.
        if (!NavigationHistory.TryGo<HomePage>(TelemetryPageNames.HomePage))
            _telemetry.TrackNavigation(TelemetryPageNames.HomePage);

        // Because this handler is async void, an exception from Load is not returned to the caller
        // but raised on the UI context.
        await Load();
    }

    private void OnSeePlans(object sender, RoutedEventArgs e)
    {
        Track("cta_see_plans");
        // Fire-and-forget: the click returns at once and a failed launch is not observed here.
        _ = _handoff.OpenPricingAsync();
    }

    /// <summary>
    /// A finished step shows a check mark in SuccessBrush and disables its button; an unfinished
    /// one shows its number in AccentOnBrush. The button is made visible in both cases.
    /// </summary>
    private static void ShowStep(TextBlock mark, Button action, string number, bool done)
    {
        mark.Text = done ? "✓" : number;
        mark.Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources[done ? "SuccessBrush" : "AccentOnBrush"];
        action.IsEnabled = !done;
        action.Visibility = Visibility.Visible;
    }

    private void ReportNewSteps(Guid? authId, HomeChecklistState state)
    {
        // Without a signed-in user nothing is sent and nothing is marked as reported.
        if (authId is null) return;
        // One property per step found by NewlyCompleted against the stored set, named from the
        // completed prefix plus the step key, each with the value "true".
        var props = state.NewlyCompleted(_onboarding.LoadReportedSteps(authId))
            .Select(step => new KeyValuePair<string, string>(OnboardingAnalytics.CompletedPropertyPrefix + step.Key, "true"))
            .ToList();
        if (props.Count > 0)
        {
            _telemetry.TrackEvent(TelemetryEvents.ChecklistState, props);
        }
        // A second event uses the hidden prefix for the steps that FormerlyCompleted and
        // CompletedOnly return; both events use the same event name, and an empty list sends
        // nothing.
        var shown = HomeChecklistState.CompletedOnly(state.FormerlyCompleted(_onboarding.LoadReportedSteps(authId)))
            .Select(step => new KeyValuePair<string, string>(OnboardingAnalytics.HiddenPropertyPrefix + step.Key, "true"))
            .ToList();
        if (shown.Count > 0)
        {
            _telemetry.TrackEvent(
                TelemetryEvents.ChecklistState,
                shown);
        }
        // Marking comes after both reads, so both comparisons use the same stored set; marking
        // first would make the second read see the new state.
        _onboarding.MarkHomeStepsReported(authId.Value, state.CompletedSteps);
    }

    private async void OnWatchVideo(object sender, RoutedEventArgs e)
    {
        Track("checklist_step_taken", ("step", OnboardingSteps.WatchVideo));
        // Store the shown flag before navigating.
        var authId = _auth.CurrentUser?.AuthUserId;
        // The video-shown flag is awaited before the Help request is sent, and with no user id the
        // page still navigates.
        if (authId is Guid id)
        {
            await _onboarding.SetVideoShownAsync(id);
        }
        WeakReferenceMessenger.Default.Send(new PageNavigationRequestedMessage(new NavigationRequest("Help")));
    }

    private void OnAddChild(object sender, RoutedEventArgs e)
    {
        Track("checklist_step_taken", ("step", OnboardingSteps.AddChild));
        WeakReferenceMessenger.Default.Send(new PageNavigationRequestedMessage(new NavigationRequest("FamilyMembers")));
    }

    private void OnStartReading(object sender, RoutedEventArgs e)
    {
        Track("checklist_step_taken", ("step", OnboardingSteps.ReadBook));
        WeakReferenceMessenger.Default.Send(new PageNavigationRequestedMessage(new NavigationRequest("CloudLibrary")));
    }

    private void OnSeeResults(object sender, RoutedEventArgs e)
    {
        Track("checklist_step_taken", ("step", OnboardingSteps.SeeProgress));
        WeakReferenceMessenger.Default.Send(new PageNavigationRequestedMessage(new NavigationRequest("ReadingPortfolio")));
    }

    private void OnHideChecklist(object sender, RoutedEventArgs e)
    {
        // Without a selected profile, the all-profiles value is sent instead.
        Track("checklist_close_clicked",
            (RoundTripMetadata.SelectedProfile, SelectedProfileStore.SelectedProfileId?.ToString() ?? RoundTripMetadata.AllProfilesValue));
        var authId = _auth.CurrentUser?.AuthUserId;
        // When signed out the method returns before collapsing, so the card stays visible.
        if (authId is null) return;
        // The hidden flag is saved without waiting, and the card collapses at once either way.
        _ = _onboarding.SetChecklistHiddenAsync(authId.Value);
        ChecklistCard.Visibility = Visibility.Collapsed;
    }

    private void OnContinue(object sender, RoutedEventArgs e)
    {
        Track("continue_reading_clicked",
            (RoundTripMetadata.BookId, ContinueBook.Tag?.ToString()?? RoundTripMetadata.NoneValue));
        // The click is tracked even when Tag is not a Guid, but in that case no book is opened.
        if (ContinueBook.Tag is not Guid id) return;
        WeakReferenceMessenger.Default.Send(new OpenBookMessage(id, ContinuePosition: true));
    }

    private void OnTileClick(object sender, RoutedEventArgs e)
    {
        Track("tile_opened", (RoundTripMetadata.Tile, ((FrameworkElement)sender).Tag?.ToString() ?? RoundTripMetadata.NoneValue));
        // A missing Tag is looked up as the none value, and nothing is sent unless the map holds
        // that key.
        if (NavigationMap.Map.TryGetValue(((FrameworkElement)sender).Tag?.ToString() ?? RoundTripMetadata.NoneValue, out var page))
            WeakReferenceMessenger.Default.Send(new PageNavigationRequestedMessage(new NavigationRequest(page)));
    }

    /// <summary>
    /// Each handler records its action through here with the Home page name, a null third argument
    /// and any extra key/value pairs.
    /// </summary>
    private void Track(string action, params (string Key, string Value)[] extra) => _telemetry.TrackAction(
        action,
        TelemetryPageNames.HomePage,
        null,
        extra);
}
