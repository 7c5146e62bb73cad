/*
 * Code-behind for the settings page. The constructor resolves its services and view model from
 * App.Services, and navigation triggers the view model's load. Click handlers pass work on to
 * view-model commands, frame navigation, the subscription handoff, the review prompt, or the
 * system launcher for the legal pages. A scroll helper waits through SizeChanged until a target
 * element has a real height. It then keeps that element in view for five seconds while the content
 * keeps resizing, and _awaitingSection records which element has the sizing handler attached.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Extensions.Logging;
using Windows.System;
using AlmeBex.Services;
using AlmeBex.ViewModels;

namespace AlmeBex.Views;

public sealed partial class SettingsPage : Page
{
    private readonly IAppWebHandoffLauncher _handoff;
    private readonly DiagnosticsSharing _diagnostics;
    private readonly ILogger<SettingsPage> _logger;
    private readonly IAppleSubscriptionStore _store;

    private SettingsSection? _pendingSection;
    /// <summary>
    /// Element whose SizeChanged is hooked to OnPendingSectionSized. Null means no wait is pending;
    /// it is cleared whenever that handler is detached.
    /// </summary>
    private FrameworkElement? _awaitingSection;

    /// <summary>
    /// Casts DataContext on every access, so it relies on the constructor's assignment staying in
    /// place; any other DataContext type throws InvalidCastException.
    /// </summary>
    private AlmeBex.ViewModels.SettingsViewModel Vm => (AlmeBex.ViewModels.SettingsViewModel)this.DataContext;

    public SettingsPage()
    {
        this.InitializeComponent();
        _handoff = App.Services.GetRequiredService<IAppWebHandoffLauncher>();
        _diagnostics = App.Services.GetRequiredService<DiagnosticsSharing>();
        _logger = App.Services.GetRequiredService<ILogger<SettingsPage>>();
        _store = App.Services.GetRequiredService<IAppleSubscriptionStore>();
        // Must follow InitializeComponent and be the view model type that Vm casts to.
        this.DataContext = App.Services.GetRequiredService<AlmeBex.ViewModels.SettingsViewModel>();
    }

    protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Navigation does not wait for this async void override, so the page can render before
        // LoadAsync finishes.
        await this.Vm.LoadAsync();
    }

    /// <summary>
    /// The clicked element's DataContext, the bound list item, becomes the command parameter.
    /// </summary>
    private void OnRestoreBook(object sender, RoutedEventArgs e) =>
        this.Vm.RestoreBookCommand.Execute(((FrameworkElement)sender).DataContext);

    private void OnUnlinkIdentity(object sender, RoutedEventArgs e) =>
        this.Vm.UnlinkIdentityCommand.Execute(((FrameworkElement)sender).DataContext);

    private void OnManageDevices(object sender, RoutedEventArgs e) => Frame.Navigate(typeof(ManageDevicesPage));

    private void OnOpenReaderProfile(object sender, RoutedEventArgs e)
    {
        // The property pattern checks for null and captures the reader in one step; with no
        // selection the click does nothing.
        if (this.Vm.SelectedProfileReader is { } reader)
            Frame.Navigate(typeof(ReaderProfilePage), new ReaderProfileRequest(reader.UserId));
    }

    private async void OnManageSubscription(object sender, RoutedEventArgs e)
    {
        // Non-premium users get no handoff at all.
        if (!this.Vm.IsPremium) return;
        // Premium status is refreshed after the handoff so the page reflects billing changes made
        // there.
        if (await this._handoff.ManageAsync())
            await this.Vm.RefreshPremiumStatusAsync();
    }

    /// <summary>
    /// The prompt service is resolved on each click rather than held in a field.
    /// </summary>
    private async void OnRateApp(object sender, RoutedEventArgs e) =>
        await App.Services.GetRequiredService<IAppReviewPrompts>().RequestFromSettingsAsync();

    private async void OnPrivacy(object? sender, RoutedEventArgs e)
    {
        // LaunchUriAsync returns false when nothing opened the address; the failure only goes to
        // debug output, and the user sees no message. The other legal-page handlers follow the
        // same pattern.
        var opened = await Launcher.LaunchUriAsync(new Uri("https://docs.example/legal/privacy"));
        if (!opened)
        {
            Debug.WriteLine($"Failed to open privacy page");
        }
    }

    private async void OnTerms(object? sender, RoutedEventArgs e)
    {
        var opened = await Launcher.LaunchUriAsync(new Uri("https://docs.example/legal/terms"));
        if (!opened)
        {
            Debug.WriteLine($"Failed to open terms page");
        }
    }

    private async void OnEula(object? sender, RoutedEventArgs e)
    {
        var opened = await Launcher.LaunchUriAsync(new Uri("https://docs.example/legal/eula"));
        if (!opened)
        {
            Debug.WriteLine($"Failed to open EULA page");
        }
    }

    private async void OnRefund(object? sender, RoutedEventArgs e)
    {
        var opened = await Launcher.LaunchUriAsync(new Uri("https://docs.example/legal/refund"));
        if (!opened)
        {
            Debug.WriteLine($"Failed to open refund page");
        }
    }

    private async void OnAcceptableUse(object? sender, RoutedEventArgs e)
    {
        var opened = await Launcher.LaunchUriAsync(new Uri("https://docs.example/legal/acceptable-use"));
        if (!opened)
        {
            Debug.WriteLine($"Failed to open acceptable use page");
        }
    }

    internal void BringSectionIntoView(SettingsSection section)
    {
        // Detaching the earlier handler keeps a previous target from scrolling into view later,
        // once it gets a height.
        if (_awaitingSection != null)
        {
            // Another scroll was already pending on something else
            _awaitingSection.SizeChanged -= this.OnPendingSectionSized;
            _awaitingSection = null;
        }
    }

    // Fires per SizeChanged until the target offers a real height.
    private void OnPendingSectionSized(object sender, SizeChangedEventArgs e)
    {
        if (_awaitingSection is not { } container) return;
        // A zero height means the target has not been laid out yet, so bringing it into view now
        // would use a wrong position.
        if (container.ActualHeight == 0) return;

        // Unhooking first makes only the first nonzero size hand off to HoldSectionAtTop.
        container.SizeChanged -= this.OnPendingSectionSized;
        _awaitingSection = null;
        HoldSectionAtTop(container, (UIElement)this.RootScroller.Content);
    }

    // Keeps the target in view while the content keeps resizing, for a limited window.
    private void HoldSectionAtTop(FrameworkElement target, UIElement content)
    {
        // The deadline is fixed once, so a resize at 2 seconds scrolls again, while the first
        // resize after 5 seconds removes the handler instead.
        var until = DateTimeOffset.UtcNow.AddSeconds(5);
        if (content is not FrameworkElement contentElement) return;

        // A local function, so the handler can unsubscribe itself by reference.
        void OnSizeChanged(object s, SizeChangedEventArgs e)
        {
            if (DateTimeOffset.UtcNow > until)
            {
                contentElement.SizeChanged -= OnSizeChanged;
                return;
            }
            target.StartBringIntoView();
        }

        contentElement.SizeChanged += OnSizeChanged;
        // The first scroll is queued on the dispatcher rather than run inline, which covers the
        // case where no further resize ever comes.
        this.DispatcherQueue.TryEnqueue(() => target.StartBringIntoView());
    }

    private async Task ShowMessageAsync(string message)
    {
        // ContentDialog in WinUI needs XamlRoot set to know which window to show in.
        var dialog = new ContentDialog
        {
            Content = message,
            PrimaryButtonText = Strings.Common_OK,
            XamlRoot = this.XamlRoot,
        };
        // The result is discarded because the dialog only offers the single OK button.
        _ = await dialog.ShowAsync();
    }
}

/// <summary>The parts of the settings page another screen can ask it to scroll to.</summary>
public enum SettingsSection
{
    Account,
    Language,
    Reminders,
    Notifications,
    Privacy,
    Security,
    DeletedBooks,
    Legal,
    About,
}
