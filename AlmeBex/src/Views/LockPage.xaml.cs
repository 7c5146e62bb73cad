using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using AlmeBex.ViewModels;
using Uno.Extensions.Navigation;

namespace AlmeBex.Views;

public sealed partial class LockPage
{
    private readonly LockViewModel _vm;

    public LockPage()
    {
        InitializeComponent();
        _vm = App.Services.GetRequiredService<LockViewModel>();
    }

    protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);

        try
        {
            _vm.Unlocked += OnUnlocked;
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

            // By route: the shell page is found by name, so this page doesn't depend on it.
            _ = new FrameNavigator(Frame).NavigateRouteAsync(this, "Shell");
        }
        catch
        {
            // Swallow: never let a dismiss error surface as an unhandled
            // WinUI exception.
        }
    }

    private void OnPinChanged(object sender, RoutedEventArgs e)
    {
        // Any edit clears the previous status so an old message does not linger; the box emptied
        // after an attempt keeps that attempt's message.
        if (PinBox.Password.Length > 0) _vm.ErrorMessage = null;
    }

    private void OnPinKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Enter)
        {
            // Marking Enter handled stops it from bubbling; the command runs the same path as the
            // Unlock button.
            e.Handled = true;
            _vm.UnlockWithPinCommand.Execute(null);
        }
    }
}
