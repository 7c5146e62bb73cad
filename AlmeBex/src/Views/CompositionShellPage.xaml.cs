using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using AlmeBex.ViewModels;

namespace AlmeBex.Views;

/// <summary>The composition writing screen: photographed pages, transcript, assessment.</summary>
public sealed partial class CompositionShellPage : Page
{
    private readonly CompositionWriteViewModel _vm;

    public CompositionShellPage()
    {
        InitializeComponent();
        _vm = App.Services.GetRequiredService<CompositionWriteViewModel>();
        DataContext = _vm;
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // The hub passes the attempt id as text; the portfolio's route passes it under "attemptId".
        var id = e.Parameter switch
        {
            string text => text,
            IDictionary<string, object> data when data.TryGetValue("attemptId", out var value) => value as string,
            _ => null,
        };
        if (Guid.TryParse(id, out var attemptId))
            await _vm.LoadAsync(attemptId);
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        _vm.StopSpeaking();
    }
}
