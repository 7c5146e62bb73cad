using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;
using Uno.Extensions.Navigation;
using AlmeBex.Controls;
using AlmeBex.ViewModels;

namespace AlmeBex.Views;

public sealed partial class CompositionPortfolioPage : Page
{
    private readonly CompositionPortfolioViewModel _vm;

    public CompositionPortfolioPage()
    {
        InitializeComponent();
        _vm = App.Services.GetRequiredService<CompositionPortfolioViewModel>();
        DataContext = _vm;
    }

    protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        if (_vm != null)
        {
            _vm.PieceOpened += OnPieceOpened;
            await _vm.LoadAsync();
        }
    }

    private void OnPieceOpened(Guid attemptId)
    {
        var host = App.Host?.Services;
        // Without a built host there is no navigator, so opening a piece does nothing.
        if (host == null) return;
        try
        {
            if (host.GetService(typeof(INavigator)) is INavigator nav)
            {
                // The id travels as a string under "attemptId"; the "Piece" route must read that
                // key and parse it back.
                var parameters = new System.Collections.Generic.Dictionary<string, object>
                {
                    { "attemptId", attemptId.ToString() }
                };
                // The task is discarded, so the catch only sees exceptions thrown before its first
                // await.
                _ = nav.NavigateRouteAsync(this, "CompositionShell", data: parameters);
            }
        }
        catch
        {
        }
    }
}
