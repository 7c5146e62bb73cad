using System;
using System.Runtime.CompilerServices;
using Uno.UI.DataBinding;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using AlmeBex.Controls;
using AlmeBex.Services;
using AlmeBex.ViewModels;

namespace AlmeBex.Views;

public sealed partial class ReaderProfilePage : Microsoft.UI.Xaml.Controls.Page
{
    private readonly ReaderProfileViewModel _vm;
    private readonly ILogger<ReaderProfilePage> _logger;

    // Set when the page was reached from the auth gate.
    private bool _fromAuthGate;

    // Width-state breakpoints.
    private const double WideMinWidth = 1000;
    private const double WideMaxWidth = 1180;
    private const double NarrowMaxWidth = 860;
    private const double SurveyNarrowMaxWidth = 720;

    // Current width state and the wide-layout item templates of the
    // marks and tuition lists.
    private string _currentWidthState;
    private DataTemplate _markRowWideTemplate;
    private DataTemplate _tuitionRowWideTemplate;

    public ReaderProfilePage()
    {
        var sp = App.Services;
        // A missing registration fails here at construction rather than later as a null view model
        // or logger.
        _vm = sp.GetService<ReaderProfileViewModel>() ?? throw new InvalidOperationException("ReaderProfileViewModel not registered");
        _logger = sp.GetService<ILogger<ReaderProfilePage>>() ?? throw new InvalidOperationException("ILogger<ReaderProfilePage> not registered");
        this.InitializeComponent();
        this.DataContext = _vm;
        // SizeChanged covers viewport growth; the Loaded event applies the
        // initial width state once the visual tree is realized (Width is 0
        // at constructor time).
        Loaded += (_, _) =>
        {
            ApplyWidthState(ActualWidth);
        };
        SizeChanged += (_, e) => ApplyWidthState(e.NewSize.Width);
        _vm.CloseRequested += (_, _) =>
        {
            if (Frame?.CanGoBack == true) Frame.GoBack();
        };
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        var request = e.Parameter as ReaderProfileRequest;
        _fromAuthGate = request?.FromAuthGate ?? false;
        await _vm.LoadAsync(request);
        RequestRelayout();
    }

    /// <summary>
    ///   Re-runs ApplyWidthState against the page's current width. Used when
    ///   a data load completes after the page has already been measured —
    ///   the new MarkRows / TuitionRows count may now push past a threshold
    ///   that wasn't relevant when the list was empty.
    /// </summary>
    private void RequestRelayout() => ApplyWidthState(ActualWidth);

    private void ApplyWidthState(double width)
    {
        var state = width >= WideMinWidth ? "Wide" : "Narrow";
        if (state == _currentWidthState) return;
        _currentWidthState = state;
        VisualStateManager.GoToState(this, state, false);
    }
    private void OnCloseRequested(object sender, EventArgs e)
    {
        _vm.AskLaterCommand.Execute(null);
    }

    // Profile delete confirmation: the first click stages the confirmation
    // on the VM, a second click performs the delete.
    private async void OnDeleteMarkClick(object sender, RoutedEventArgs e)
    {
        // While a save or delete is running, taps are ignored, so a repeated tap can neither start
        // a second delete nor re-stage the confirmation.
        if (_vm.IsBusy) return;
        if (_vm.AwaitingDeleteConfirm)
        {
            await _vm.DeleteAsync();
        }
        else
        {
            _vm.AwaitingDeleteConfirm = true;
            // Any earlier error is cleared when confirmation is staged, so a stale message doesn't
            // sit beside the confirm prompt.
            _vm.StatusMessage = null;
        }
    }

    private void OnRemoveMarkRowClick(object sender, RoutedEventArgs e)
    {
        // The row to remove is taken from the button's Tag; any other sender or Tag type is
        // ignored.
        if (sender is Microsoft.UI.Xaml.Controls.Button b && b.Tag is ReaderProfileViewModel.MarkEntryRow row)
            _vm.RemoveMarkRowCommand.Execute(row);
    }

    private void OnRemoveTuitionRowClick(object sender, RoutedEventArgs e)
    {
        if (sender is Microsoft.UI.Xaml.Controls.Button b && b.Tag is ReaderProfileViewModel.TuitionRow row)
            _vm.RemoveTuitionRowCommand.Execute(row);
    }

    // Privacy hyperlink. Opens the ms-appx:/// agreement document through
    // Windows.System.Launcher, anchored by the button's Tag.
    private async void OnPrivacyLink(object sender, RoutedEventArgs e)
    {
        if (sender is not Microsoft.UI.Xaml.Controls.HyperlinkButton { Tag: string anchor }) return;
        // A failed launch is only logged and the page stays as it is; OutOfMemory and
        // StackOverflow are not caught.
        try
        {
            var uri = new Uri("ms-appx:///Raw/agreement.html" + anchor);
            await Windows.System.Launcher.LaunchUriAsync(uri);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException && ex is not StackOverflowException)
        {
            _logger.LogWarning(ex, "[AlmeBex] OnPrivacyLink launch failed for {anchor}", anchor);
        }
    }
}
