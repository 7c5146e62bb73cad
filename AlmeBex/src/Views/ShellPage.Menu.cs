using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Uno.Extensions.Navigation;
using AlmeBex.Core.Navigation;
using AlmeBex.Core.Security;
using AlmeBex.Core.ViewModels.Navigation;
using AlmeBex.ViewModels;

namespace AlmeBex.Views;

/// <summary>The menu, the header, the banners and the deep links of the shell.</summary>
public sealed partial class ShellPage
{
    /// <summary>The pages the menu items open, by route, where the route isn't the item's name.</summary>
    private static readonly Dictionary<string, string> MenuRoutes = new()
    {
        ["ProgressItem"] = "ReadingPortfolio",
        ["CheckReadingItem"] = "Reading",
        ["InboxItem"] = "EditRequestInbox",
        ["SpellingReportItem"] = "SpellingPortfolio",
        ["WordListItem"] = "WordListPlay",
        ["WordListReportItem"] = "WordListPortfolio",
        ["CompositionItem"] = "CompositionHub",
        ["BookEditorItem"] = "CloudBookEditor",
    };

    private static readonly Dictionary<DeepLinkTarget, string> DeepLinkRoutes = new()
    {
        [DeepLinkTarget.AskJas] = "AskJas",
        [DeepLinkTarget.BookTeam] = "TeacherReaders",
        [DeepLinkTarget.Inbox] = "EditRequestInbox",
        [DeepLinkTarget.Share] = "CloudLibrary",
    };

    /// <summary>The pages the shell layer's keys open, by key (a book link opens the assignments, where it did before).</summary>
    private static readonly Dictionary<string, string> LayerRoutes = new()
    {
        ["navigateToApp"] = "Settings",
        ["navigateToProgress"] = MenuRoute("ProgressItem"),
        // The stickers are the badges the reading portfolio shows.
        ["navigateToStickers"] = MenuRoute("ProgressItem"),
        ["navigateToBook"] = "Assignments",
    };

    private ShellViewModel? _vm;

    private NavigationLayer? _shellLayer;

    /// <summary>The shell's navigation by key, for callers outside the shell (deep links).</summary>
    public NavigationLayer ShellLayer => _shellLayer ??= new NavigationLayer(this);

    private ShellViewModel Vm => _vm ??= App.Services.GetRequiredService<ShellViewModel>();

    public string BackLabel => Strings.L("Shell_Back", "Back");

    /// <summary>Shows the view model's state, takes the pages' navigation requests and lands on Home.</summary>
    private void AttachViewModel()
    {
        if (_landed) return;
        _landed = true;
        Vm.PropertyChanged += (_, _) => RenderShellState();
        Vm.BeginDeferredInitialization();
        RenderShellState();
        WeakReferenceMessenger.Default.Register<PageNavigationRequestedMessage>(this, (_, m) => Navigate(m.Request.Route, m.Request.Parameter));
        WeakReferenceMessenger.Default.Register<OpenBookMessage>(this, (_, m) => Navigate("Reading", m));
        NavView.SelectedItem = HomeItem;
        Navigate("Home");
    }

    private void RenderShellState()
    {
        AccountEmail.Text = Vm.UserEmail ?? "";
        AccountFamily.Text = Vm.FamilyName ?? "";
        AiFallbackBar.Title = Vm.AiFallbackTitle;
        AiFallbackBar.Message = Vm.AiFallbackMessage ?? "";
        AiFallbackBar.IsOpen = Vm.HasAiFallbackNotice;
        TermListBar.Title = Vm.TermListNudgeTitle;
        TermListBar.Message = Vm.TermListNudgeMessage;
        TermListActionButton.Content = Vm.TermListNudgeAction;
        TermListBar.IsOpen = Vm.HasTermListNudge;
        TrialEndingBar.Title = Vm.TrialEndingTitle ?? "";
        TrialEndingBar.Message = Vm.TrialEndingMessage ?? "";
        TrialEndingActionButton.Content = Vm.TrialEndingAction;
        TrialEndingActionButton.Visibility = Vm.HasTrialEndingAction ? Visibility.Visible : Visibility.Collapsed;
        TrialEndingBar.IsOpen = Vm.HasTrialEnding;
        SetBadge(InboxItem, Vm.UnfinishedRecordingCount);
        SetBadge(NotificationsItem, Vm.UnreadNotificationCount);
    }

    private static void SetBadge(NavigationViewItem item, int count)
    {
        if (item.InfoBadge is not { } badge) return;
        badge.Value = count;
        badge.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Opens the page of <paramref name="route"/> in the content frame; pages not in the app yet open nothing.</summary>
    private async void Navigate(string route, object? parameter = null)
    {
        var from = ContentFrame.SourcePageType;
        if (from is not null) _menuBackStack.Starting(from);
        try
        {
            if (await new FrameNavigator(ContentFrame).NavigateRouteAsync(this, route, parameter)) return;
            _logger.LogInformation("No page for route {Route} in this build", route);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "The page for route {Route} failed to open", route);
        }
        _menuBackStack.Abandoned();
        SyncSelection(MenuItemFor(ContentFrame.SourcePageType));
    }

    /// <summary>The route the menu item named <paramref name="itemName"/> (XItem) opens.</summary>
    public static string MenuRoute(string itemName) => MenuRoutes.GetValueOrDefault(itemName, itemName[..^4]);

    private NavigationViewItem? MenuItemFor(Type? page) => page is null ? null :
        NavView.MenuItems.Concat(NavView.FooterMenuItems).OfType<NavigationViewItem>()
            .FirstOrDefault(i => $"{MenuRoute(i.Name)}Page" == page.Name);

    private void SyncSelection(NavigationViewItem? item)
    {
        _syncingSelection = true;
        NavView.SelectedItem = item;
        _syncingSelection = false;
    }

    private void NavView_ItemInvoked(NavigationView sender, NavigationViewItemInvokedEventArgs args)
    {
        _menuNavGeneration++;
        if (args.IsSettingsInvoked)
        {
            Navigate("Settings");
            return;
        }
        var name = (args.InvokedItemContainer as FrameworkElement)?.Name ?? "";
        if (name == nameof(HelpItem))
            OpenHelp();
        else if (name.EndsWith("Item"))
            Navigate(MenuRoute(name));
    }

    private void NavView_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        // Navigation follows the invoked item; a selection set while following the frame opens nothing.
        if (_syncingSelection) return;
        _menuNavGeneration++;
    }

    private void NavView_BackRequested(NavigationView sender, NavigationViewBackRequestedEventArgs args) => GoBack();

    private void OnPaneBackClick(object sender, RoutedEventArgs e) => GoBack();

    private void GoBack()
    {
        if (ContentFrame.CanGoBack) ContentFrame.GoBack();
    }

    private void OnHelpAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        OpenHelp();
    }

    private void OpenHelp()
    {
        if (_openingHelp) return;
        _openingHelp = true;
        Navigate("Help");
        _openingHelp = false;
    }

    /// <summary>Titles the header after the page shown, marks its menu item and updates back.</summary>
    private void OnContentFrameNavigated(object sender, NavigationEventArgs e)
    {
        _headerPageType = e.SourcePageType;
        _headerParameter = e.Parameter;
        var item = MenuItemFor(e.SourcePageType);
        if (item is not null) SyncSelection(item);
        var title = PageTitleKeys.TryGetValue(e.SourcePageType.Name, out var key)
            ? Strings.L(key, item?.Content as string ?? "")
            : item?.Content as string ?? "";
        var header = new ShellHeader(title, ShowsHeaderBackArrow && ContentFrame.CanGoBack, BackLabel,
            _headerBackCommand ??= new RelayCommand(GoBack));
        NavView.Header = e.SourcePageType == typeof(HomePage) ? null : header.Title;
        PaneBackButton.Visibility = header.BackVisibility;
        UpdateSystemBackHook();
    }

    private void UpdateSystemBackHook()
    {
        _systemBackHooked = ContentFrame.CanGoBack;
        NavView.IsBackEnabled = _systemBackHooked;
    }

    /// <summary>Any input on a locked app brings up the lock screen.</summary>
    private void OnAnyUserInput(object sender, RoutedEventArgs e)
    {
        if (_appLock.State == AppLockState.Locked)
            _ = this.Navigator()?.NavigateRouteAsync(this, "Lock");
    }

    /// <summary>A link of a known kind goes through <see cref="AlmeBex.Services.DeepLinkNavigation"/>; the other targets open their route.</summary>
    private void NavigateDeepLink(DeepLink link, IReadOnlyDictionary<string, string> parameters)
    {
        if (link.Kind != DeepLinkKind.NotRecognized)
            DispatcherQueue.TryEnqueue(() => AlmeBex.Services.DeepLinkNavigation.NavigateTo(Frame, link, parameters));
        else if (DeepLinkRoutes.TryGetValue(link.Target, out var route))
            DispatcherQueue.TryEnqueue(() => Navigate(route, link.Parameters));
    }

    /// <summary>Opens the page a key names in the shell's content frame; a key with no page is a quiet miss.</summary>
    public sealed class NavigationLayer(ShellPage shell)
    {
        public void NavigateTo(string key, Dictionary<string, object>? parameters)
        {
            if (LayerRoutes.TryGetValue(key, out var route))
                shell.Navigate(route, parameters);
        }
    }

    private void OnAiFallbackDismissed(InfoBar sender, object args) => Vm.DismissAiFallbackNoticeCommand.Execute(null);

    private void OnTermListNudgeDismissed(InfoBar sender, object args) => Vm.DismissTermListNudgeCommand.Execute(null);

    private void OnTermListNudgeAction(object sender, RoutedEventArgs e)
    {
        Vm.DismissTermListNudgeCommand.Execute(null);
        Navigate("WordListPlay");
    }

    private void OnTrialEndingDismissed(InfoBar sender, object args) => Vm.DismissTrialEndingCommand.Execute(null);

    /// <summary>A preview starts the trial; a trial that is ending goes to the plans.</summary>
    private void OnTrialEndingAction(object sender, RoutedEventArgs e)
    {
        if (Vm.IsExamplePreview)
            _ = this.Navigator()?.NavigateRouteAsync(this, "GettingStarted");
        else
            _ = _handoffLauncher.OpenPricingAsync();
    }

    private bool IsMenuPaneLaidOut => ShellVisuals.FindDescendant<Grid>(NavView, "PaneContentGrid") is not null;

    /// <summary>Fades the menu's bottom edge while more items lie below, its top edge once scrolled to the end.</summary>
    private void UpdateMenuScrollCue()
    {
        if (_menuScroller is null)
        {
            _menuScroller = ShellVisuals.FindDescendant<ScrollViewer>(NavView, "MenuItemsScrollViewer");
            if (_menuScroller is null || VisualTreeHelper.GetParent(_menuScroller) is not Panel host) return;
            _menuScrollCueFade = new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(0, 1) };
            _menuScrollCueFade.GradientStops.Add(new GradientStop { Offset = 0 });
            _menuScrollCueFade.GradientStops.Add(new GradientStop { Offset = 1 });
            _menuScrollCue = new Grid { Name = Theme.ElementGradient.MenuFadeName, Height = 24, IsHitTestVisible = false, Background = _menuScrollCueFade };
            Grid.SetRow(_menuScrollCue, Grid.GetRow(_menuScroller));
            host.Children.Add(_menuScrollCue);
            _menuScroller.ViewChanged += (_, _) => UpdateMenuScrollCue();
            Theme.ElementGradient.SyncMenuFadeColor(NavView);
        }
        if (_menuScrollCue is null) return;
        var more = _menuScroller.ScrollableHeight > 0;
        var atEnd = _menuScroller.VerticalOffset >= _menuScroller.ScrollableHeight - 1;
        _menuScrollCue.Visibility = more ? Visibility.Visible : Visibility.Collapsed;
        _menuScrollCue.VerticalAlignment = atEnd ? VerticalAlignment.Top : VerticalAlignment.Bottom;
        _menuScrollCue.RenderTransform = new ScaleTransform { ScaleY = atEnd ? -1 : 1, CenterY = 12 };
    }

    private void WireSafeAreaScrim() => DrawerScrimLayer.InsetsChanged += (_, _) => UpdateSafeAreaScrim();

    /// <summary>While the drawer is open, dims the strip above it that the window reserves (none on a desktop).</summary>
    private void UpdateSafeAreaScrim() =>
        Background = NavView.IsPaneOpen && DrawerScrimLayer.Top > 0
            ? new SolidColorBrush(Windows.UI.Color.FromArgb((byte)(DrawerScrimAlpha * 255), 0, 0, 0))
            : _themePageBackground;
}
