using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using AlmeBex.ViewModels;

namespace AlmeBex.Views;

public sealed partial class LockPage
{
    private readonly LockViewModel _vm;

    public LockPage()
    {
        InitializeComponent();
    }

    protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);

        try
        {
            _vm.Unlocked += OnUnlocked;
            await _vm.LoadAsync();
        }
        catch (Exception)
        {
        }
    }

    private void OnUnlocked(object? sender, EventArgs e)
    {
        try
        {
            // Stepping back to the guarded page comes first; the channel list opens only when
            // there is no back entry.
            if (Frame?.CanGoBack == true)
            {
                Frame.GoBack();
                return;
            }

            if (Frame is null)
            {
                return;
            }

            _ = Frame.Navigate(typeof(ChannelListPage));
        }
        catch
        {
            // Swallow: never let a dismiss error surface as an unhandled
            // WinUI exception.
        }
    }

    private void OnPinChanged(object sender, RoutedEventArgs e)
    {
        // Any edit clears the previous status so an old message does not linger.
        _vm.ClearStatus();
    }

    private void OnPinKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Enter)
        {
            // Marking Enter handled stops it from bubbling; the command runs the same path as the
            // Unlock button.
            e.Handled = true;
            _ = _vm.UnlockCommand.ExecuteAsync(null);
        }
    }
}
