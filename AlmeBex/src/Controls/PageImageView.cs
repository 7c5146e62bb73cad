using Microsoft.UI.Xaml.Controls;

namespace AlmeBex.Controls;

/// <summary>Hosts the page photo on the reading screen and lays it out again when the page's text layout changes.</summary>
public sealed partial class PageImageView : ContentControl
{
    public void InvalidateLayout()
    {
        InvalidateMeasure();
        InvalidateArrange();
    }

    /// <summary>Completes after the next layout pass.</summary>
    public Task WaitForLayoutAsync()
    {
        var laidOut = new TaskCompletionSource();
        void OnLayoutUpdated(object? sender, object e)
        {
            LayoutUpdated -= OnLayoutUpdated;
            laidOut.TrySetResult();
        }
        LayoutUpdated += OnLayoutUpdated;
        InvalidateLayout();
        return laidOut.Task;
    }
}
