/*
 * Resolves its view model from the app's service container, loads it on each arrival at the page,
 * and turns the view model's piece-opened event into a navigation request for the composition
 * shell, which is broadcast over the default weak-reference messenger.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.Messaging;
using Uno.Extensions.Navigation;
using AlmeBex.Core.ViewModels.Navigation;
using AlmeBex.Controls;
using AlmeBex.ViewModels;

namespace AlmeBex.Views;

public sealed partial class CompositionPortfolioPage : Page
{
    private readonly CompositionPortfolioViewModel _vm;

    public CompositionPortfolioPage()
    {
        InitializeComponent();
        // GetRequiredService throws when the type is not registered, so a constructed page always
        // holds a view model.
        _vm = App.Services.GetRequiredService<CompositionPortfolioViewModel>();
        DataContext = _vm;
    }

    protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        if (_vm != null)
        {
            // The handler is attached before loading starts, so a piece opened during LoadAsync
            // still triggers navigation.
            _vm.PieceOpened += OnPieceOpened;
            await _vm.LoadAsync();
        }
    }

    private void OnPieceOpened(Guid attemptId)
    {
        // The id travels as a string under "attemptId"; the writing page reads that key and
        // parses it back.
        var parameters = new System.Collections.Generic.Dictionary<string, object>
        {
            { "attemptId", attemptId.ToString() }
        };
        // The page does not navigate itself; any recipient registered for this message type
        // performs it.
        WeakReferenceMessenger.Default.Send(new PageNavigationRequestedMessage(new NavigationRequest("CompositionShell", parameters)));
    }
}
