using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using AlmeBex.Model;

namespace AlmeBex.Views;

public sealed partial class CloudBookEditorPage
{
    /// <summary>Auto height: a fixed band when narrow or for list books, else a share of the page's height.</summary>
    private double CalculateAutoImageHeight(bool wideList)
    {
        if (_currentWidthState != "Wide") return NarrowImageHeight;
        if (wideList) return WideListImageHeight;
        return Math.Min(CloudPageEditorState.MaxImageHeight, Math.Max(WideImageMinHeight, ActualHeight * WideImageFraction));
    }

    /// <summary>Shows the button's full label where it fits, else its short one.</summary>
    private static void UpdateAdaptiveButtonLabel(Button button)
    {
        if (button.Tag is not AdaptiveButtonState state) return;
        state.Measurer.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
        var room = button.ActualWidth - button.Padding.Left - button.Padding.Right;
        state.Label.Text = room <= 0 || state.Measurer.DesiredSize.Width <= room ? state.FullText : state.ShortText;
    }

    private sealed class AdaptiveButtonState
    {
        public required Button Button { get; init; }
        public required TextBlock Measurer { get; init; }
        public required TextBlock Label { get; init; }
        public required string FullText { get; init; }
        public required string ShortText { get; init; }
    }
}
