/*
 * Hosts the recording editor, passing the navigation request, the waveform's width and cut
 * removals to its view model, which holds the editing state.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using AlmeBex.ViewModels;

namespace AlmeBex.Views;

/// <summary>The recording editor: cut stretches out of a reading's recording and apply it as the reading's recording.</summary>
public sealed partial class RecordingEditorPage : Page
{
    private readonly RecordingEditorViewModel _vm;

    public RecordingEditorPage()
    {
        InitializeComponent();
        _vm = App.Services.GetRequiredService<RecordingEditorViewModel>();
        DataContext = _vm;
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Any other parameter leaves the view model unloaded.
        if (e.Parameter is RecordingEditRequest request)
            await _vm.LoadAsync(request);
    }

    /// <summary>
    /// Keeps the view model's waveform width matched to the control's new width after each resize.
    /// </summary>
    private void OnWaveformSizeChanged(object sender, SizeChangedEventArgs e) => _vm.SetWaveformWidth(e.NewSize.Width);

    private void OnRemoveCutClick(object sender, RoutedEventArgs e)
    {
        // Each remove button's data context is its cut; a button bound to anything else does
        // nothing.
        if (sender is Button { DataContext: CutVm cut }) _vm.RemoveCutCommand.Execute(cut);
    }
}
