/*
 * Hosts the spelling portfolio view. It takes its view model from the app's service container,
 * binds it as DataContext, and hands button and tap events to that model's commands, mostly
 * awaited. It switches between "Narrow" and "Wide" visual states as the page resizes, remembering
 * the last state applied. Navigation leaves in two ways: the view model's AttachPhotoRequested
 * event routes to "SpellingPlay", and session rows open SpellingSessionReportPage with a request
 * the view model builds.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.System;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.ViewManagement;
using AlmeBex.Core.Models;
using AlmeBex.Core.Services;
using AlmeBex.ViewModels;

namespace AlmeBex.Views;

public sealed partial class SpellingPortfolioPage : Page
{
    private readonly SpellingPortfolioViewModel _vm;
    /// <summary>
    /// Last visual state name applied, "Narrow" or "Wide". It starts null, so the first resize
    /// always applies a state.
    /// </summary>
    private string _currentWidthState;
    private readonly DataTemplate _sessionWideTemplate;

    public SpellingPortfolioPage()
    {
        this.InitializeComponent();
        // GetRequiredService throws if the view model is not registered, so a missing registration
        // fails at construction.
        _vm = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<SpellingPortfolioViewModel>(App.Services);
        DataContext = _vm;
        // The view model raises this event to ask for navigation, since it has no Frame of its
        // own.
        _vm.AttachPhotoRequested += OnAttachPhotoRequested;
        SizeChanged += (_, e) => ApplyWidthState(e.NewSize.Width);
    }

    private void ApplyWidthState(double width)
    {
        // A width of zero or less counts as Wide. The bound is inclusive: 800 or exactly 1000
        // gives Narrow, and 1001 gives Wide.
        bool narrow = width > 0 && width <= WideMinWidth;
        string target = narrow ? "Narrow" : "Wide";
        // Returning early when the state is unchanged keeps each resize event from calling
        // GoToState again within the same band.
        if (target == _currentWidthState)
        {
            return;
        }
        _currentWidthState = target;
        if (narrow)
        {
            Microsoft.UI.Xaml.VisualStateManager.GoToState(this, "Narrow", useTransitions: true);
        }
        else
        {
            Microsoft.UI.Xaml.VisualStateManager.GoToState(this, "Wide", useTransitions: true);
        }
    }

    private const double WideMinWidth = 1000;
    private const double NarrowHeaderMaxWidth = 480;

    private async void ApplyPlotWidth(double width)
    {
        await _vm.ApplyPlotSettingsAsync();
    }

    private void OnAttachPhotoRequested(object? sender, SpellingPlayRequest request)
    {
        // Only navigates while the page sits in a Frame. The returned task is discarded, so
        // navigation failures are not observed here.
        if (this.Frame is { } frame)
            _ = new Uno.Extensions.Navigation.FrameNavigator(frame).NavigateRouteAsync(this, "SpellingPlay", request);
    }

    // -- Share page ---------------------------------------------------------

    private async void OnSharePageClick(object sender, RoutedEventArgs e)
    {
        await SpellingPortfolioShareHelper.CaptureAndShareAsync(ReportCaptureRoot);
    }

    private void OnAttachPhoto(object sender, RoutedEventArgs e)
    {
        // The clicked element carries the row's data item, so one handler serves every row of
        // awaiting photos. Elements bound to anything else are ignored.
        if (sender is FrameworkElement { DataContext: AwaitingPhotoItem item })
            _vm.AttachPhotoCommand.Execute(item);
    }

    // -- Navigation ---------------------------------------------------------

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Awaited before InitializeAsync, so initialization runs only after the telemetry step has
        // finished.
        await _vm.EnsureSpellingTelemetryEnabledAsync();
        await _vm.InitializeAsync();
    }

    private async void OpenReportKey_Click(object sender, RoutedEventArgs e)
    {
        ReportKeyFlyout.ShowAt(ReportKeyButtonSR);
    }

    // -- Actions ------------------------------------------------------------

    private async void OnSaveSchoolResult(object sender, RoutedEventArgs e)
    {
        await _vm.SaveSchoolResultCommand.ExecuteAsync(null);
    }

    private async void OnDeleteSchoolResult(object sender, RoutedEventArgs e)
    {
        await _vm.DeleteSchoolResultCommand.ExecuteAsync(null);
    }

    private async void OnReadSchoolPhotoFromCamera(object sender, RoutedEventArgs e)
    {
        await _vm.ReadSchoolPhotoCommand.ExecuteAsync("camera");
    }

    private async void OnReadSchoolPhotoFromWebcam(object sender, RoutedEventArgs e)
    {
        await _vm.ReadSchoolPhotoCommand.ExecuteAsync("webcam");
    }

    private async void OnReadSchoolPhotoFromFile(object sender, RoutedEventArgs e)
    {
        await _vm.ReadSchoolPhotoCommand.ExecuteAsync("file");
    }

    private async void OnReadSchoolPhotosAgain(object sender, RoutedEventArgs e)
    {
        await _vm.ReadSchoolPhotoCommand.ExecuteAsync("file");
    }

    private async void OnSchoolPhotoClick(object sender, RoutedEventArgs e)
    {
        await _vm.OpenSchoolPhotoCommand.ExecuteAsync(null);
    }

    private void OnRemoveSchoolPhoto(object sender, RoutedEventArgs e)
    {
        _vm.RemoveSchoolPhotoCommand.Execute(null);
    }

    private void OnRemoveThisSchoolPhoto(object sender, RoutedEventArgs e)
    {
        // The photo comes from the element's DataContext. This removes that specific photo, unlike
        // OnRemoveSchoolPhoto, which calls the command with no argument.
        if (sender is FrameworkElement { DataContext: SchoolTestPhotoVm photo })
            _vm.RemoveSchoolPhoto(photo);
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
    }

    private void OnViewSessionClick(object sender, RoutedEventArgs e)
    {
        // This match requires a Button, while the double-tap handler accepts any FrameworkElement.
        // Both lead to the same detail page.
        if (sender is Button { DataContext: SpellingSessionRow item })
        {
            OpenSessionDetail(item);
        }
    }

    private void OnSessionDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: SpellingSessionRow item })
        {
            OpenSessionDetail(item);
        }
    }

    private async void OpenSessionDetail(object item)
    {
        // Navigates only when the view model returns a non-null request. A null result leaves the
        // page where it is.
        if (item is SpellingSessionRow row && await _vm.BuildSessionReportRequestAsync(row) is { } request)
            this.Frame?.Navigate(typeof(SpellingSessionReportPage), request);
    }
}
