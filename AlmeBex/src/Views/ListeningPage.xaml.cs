using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using AlmeBex.ViewModels;

namespace AlmeBex.Views;

/// <summary>
/// Text-to-speech player page. See
/// <see cref="ListeningViewModel"/> for the playback state.
/// </summary>
public sealed partial class ListeningPage : Page
{
    private readonly ListeningViewModel _vm;

	protected override void OnNavigatedTo(NavigationEventArgs e)
	{
		base.OnNavigatedTo(e);

        if (App.IsBooting)
        {
            // wait until the host has finished booting before preparing playback
            var timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(200),
            };

            // Polls the flag every 200 ms, so loading starts up to 200 ms after booting ends.
            timer.Tick += (sender, eventArgs) => 
            {
                if (!App.IsBooting)
                {
                    _ = _vm.OnLoaded();
                    // Stopping only after OnLoaded makes it run exactly once, on the first tick
                    // that sees booting finished.
                    timer?.Stop();
                }
            };

            timer.Start();
        }
        else
        {
            _ = _vm.OnLoaded();
        }
	}

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        _ = _vm.OnUnloaded();
    }

    public ListeningPage()
    {
        InitializeComponent();
        _vm = App.Services.GetRequiredService<ListeningViewModel>();
	}
}
