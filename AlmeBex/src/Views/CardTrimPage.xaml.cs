/*
 * Code-behind for a trim page that takes its view model from the app's service container, makes it
 * the data context, and forwards navigation and UI events to it. Arriving with a request
 * initializes and then loads, and leaving calls Stop. Each UI handler reads data from the sender
 * and makes a single view-model call.
 */
using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using AlmeBex.ViewModels;

namespace AlmeBex.Views;

public sealed partial class CardTrimPage : Page
{
    private readonly CardTrimViewModel _vm;

    public CardTrimPage()
    {
        this.InitializeComponent();
        _vm = App.Services.GetRequiredService<CardTrimViewModel>();
        DataContext = _vm;
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        if (e.Parameter is CardTrimRequest request)
        {
            // Loading only happens when the navigation parameter is a CardTrimRequest.
            _vm.Initialize(request);
            // Initialize runs first so the load works on the request just passed in.
            await _vm.LoadAsync();
        }
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        _vm.Stop();
    }

    private void OnWaveformSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Only the new width is passed on; height changes are ignored.
        _vm.OnWaveformSizeChanged(e.NewSize.Width);
    }

    private void OnBarTapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
    {
        // Only taps on a Border bound to a TrimBarVm seek.
        if (sender is Border { DataContext: TrimBarVm bar })
        {
            _vm.SeekThroughBar(bar);
        }
    }

    private void OnNudgeClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string tag })
        {
            var parts = tag.Split(':');
            // A tag such as "x:0.5" becomes NudgeBoundary("x", 0.5); invariant culture makes the
            // dot parse as a decimal point in any locale.
            _vm.NudgeBoundary(parts[0], double.Parse(parts[1], CultureInfo.InvariantCulture));
        }
    }

    private async void OnWordClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: CardWordDisplay word })
        {
            await _vm.ToggleDeleteAsync(word.PairId);
        }
    }

    private async void OnApplyClick(object sender, RoutedEventArgs e) => await _vm.ApplyAsync();
}
